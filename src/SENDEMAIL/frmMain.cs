/*
 * Runs as a tray-resident mail service that sends queued mail from a SQL Server database over SMTP
 * and files incoming POP3 mail back into it. Load turns a settings file into a connection string,
 * claims the HT_HETHONG single-instance flag, loads per-account send quotas and starts three
 * timers. tSend_Tick sends pending TH_EMAIL rows through SendMail, which gets SMTP settings from
 * GetEmailOption, and updates the per-recipient status rows; chTime_Tick resets the quota counters
 * each period. TimeRead_Tick polls each account with TUDONGNHANEMAIL=1 through FuncReadEmail,
 * which hands each downloaded message to getEmail to insert TH_EMAIL, link and attachment rows.
 * All three timers are Windows Forms timers, so they run on the UI thread and share strKetnoi,
 * dsAcountSend, iThumau and sTaikhoangui.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;

using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using mshtml;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using VparLib;
using Chilkat;

using System.Resources;

namespace SENDEMAIL
{
    public class frmMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// Shared helper used for every query, value conversion and password decryption in this
        /// form.
        /// </summary>
        VparLib.VparFunction ftn = new VparLib.VparFunction();
        
        
        /// <summary>
        /// Path of the connection settings file. Load fills in a default beside the executable when
        /// it is empty, and mnConnect_Click passes it to the login dialog.
        /// </summary>
        string strSQLFile = "";
        /// <summary>
        /// Connection string that Load builds once with CreateSQLConnect; every later database call
        /// uses it.
        /// </summary>
        string strKetnoi = "";
        /// <summary>
        /// Per-account send counters, one entry per PQ_NGUOIDUNG_EMAIL row. Each holds the
        /// account's EMAIL and the number of send attempts in the current quota window. Load and
        /// chTime_Tick rebuild it, and tSend_Tick increments it.
        /// </summary>
        aCountEmail[] dsAcountSend;      
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.NotifyIcon vpar;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ContextMenuStrip mnEmail;
        private System.Windows.Forms.ToolStripMenuItem mnConnect;
        private System.Windows.Forms.ToolStripMenuItem mnCauhinh;
        private System.Windows.Forms.ToolStripMenuItem mnuThoat;
        private System.Windows.Forms.Timer tSend;
        /// <summary>
        /// Send switch that tSend_Tick checks. Load and chTime_Tick set it to 1, the only value
        /// this form ever assigns.
        /// </summary>
        int iLenhgui;

        /// <summary>
        /// Values from HT_HETHONG: iNumberEmail is the most attempts per account in one window, and
        /// iNumberTime is the window length in minutes. They default to 100 and 10 when HT_HETHONG
        /// has no row.
        /// </summary>
        int iNumberEmail, iNumberTime;
        /// <summary>
        /// Connection settings that CreateSQLConnect reads from the settings file; sMatkhau holds
        /// the decrypted password.
        /// </summary>
        string sServerName, sDataBaseName,sTaikhoan,sMatkhau;
        private System.Windows.Forms.Timer chTime;
        private System.Windows.Forms.Timer TimeRead;
        /// <summary>
        /// Connection kind from the settings file. In ReCreateSQLConnect, "1" selects a SQL login
        /// string and any other value an integrated-security one.
        /// </summary>
        string sKieuKN;
        /// <summary>
        /// A non-zero value makes ReCreateSQLConnect use the attached local database file instead
        /// of the configured server.
        /// </summary>
        int iMau;
        /// <summary>
        /// GetEmailOption sets this sender address as a side effect, and SendMail reads it for the
        /// From header. GetEmailOption must therefore run first within each SendMail call.
        /// </summary>
        string sTaikhoangui = "";
        /// <summary>
        /// True appends the SQLEXPRESS instance name to the server name.
        /// </summary>
        bool iSql;
        /// <summary>
        /// tSend_Tick sets this from the current row's THUMAU before each SendMail call; 1 makes
        /// SendMail send the stored HTML unchanged.
        /// </summary>
        int iThumau;
        /// <summary>
        /// True only after this instance has set DANGDUNGEMAIL=1 in Load. The exit handler and
        /// FormClosed check it before clearing the flag.
        /// </summary>
        bool bDangDung = false;
        
        public frmMain()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }
     
        /// <summary>
        /// The form starts minimized and out of the taskbar, so hiding it on minimize leaves only
        /// the tray icon; mnuTrangthai_Click shows it again.
        /// </summary>
        private void frmMain_Resize(object sender, System.EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)

            {

                this.Hide();

            }
        }
        /// <summary>
        /// Clears the single-instance flag, when this instance holds it, before closing. FormClosed
        /// clears it again.
        /// </summary>
        private void mnuThoat_Click(object sender, System.EventArgs e)
        {
                if (bDangDung)
                ftn.SQL_ExecuteNonQuery("UPDATE HT_HETHONG SET DANGDUNGEMAIL=0", strKetnoi);
                this.Close();
            
        }
        /// <summary>
        /// Reads the settings file entry by entry in a fixed order, then builds the connection
        /// string from the fields. The first five entries are server, database, user, encrypted
        /// password and connection kind. The seventh is iMau and the tenth is iSql; the sixth,
        /// eighth and ninth are read and thrown away.
        /// </summary>
        private string CreateSQLConnect(string _sysSQLFileName)
        {
            string _sSQL = "";          
            try
            {
                // An empty path returns "" at once and leaves the fields untouched.
                if (_sysSQLFileName == null || _sysSQLFileName.Length == 0)
                    return "";
                // When the file is missing, the fields keep their current values and
                // ReCreateSQLConnect still builds a string from them.
                if (System.IO.File.Exists(_sysSQLFileName))
                {
                    StreamReader reader = System.IO.File.OpenText(_sysSQLFileName);
                                        
                    try                 
                    {
                        sServerName = reader.ReadLine();
                        sDataBaseName = reader.ReadLine();
                        sTaikhoan = reader.ReadLine();
                        sMatkhau = "";
                        // An empty password entry leaves sMatkhau empty instead of being
                        // decrypted.
                        String st = ftn.ObjectToString(reader.ReadLine());
                        if (ftn.CheckLength(st))
                            sMatkhau = ftn.Decrypt(st, "Vpar");
                        sKieuKN = reader.ReadLine();

                        // The discarded reads hold later settings in their positions; removing one
                        // ReadLine would shift every value below it.
                        reader.ReadLine();
                        iMau = ftn.ObjectToInt(reader.ReadLine());
                        reader.ReadLine();
                        reader.ReadLine();
                        iSql =ftn.ObjectToBool( reader.ReadLine());
                    }
                    catch (Exception ex)
                    {
                        // On a read error the message is shown and the reader is still closed in
                        // finally. Fields read before the error keep their new values.
                        System.Windows.Forms.MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                 _sSQL = ReCreateSQLConnect();
                
            }
            catch (Exception Ex)
            {
                System.Windows.Forms.MessageBox.Show(Ex.Message);
            }
            return _sSQL;
        }
        /// <summary>
        /// Picks one of five connection string forms from iMau, sKieuKN and iSql. Example: server
        /// "SRV", database "DB", kind "1" and iSql true give "Persist Security Info = True;data
        /// source=SRV\SQLEXPRESS;initial catalog=DB;user id=...;password=...;".
        /// </summary>
        private string ReCreateSQLConnect() 
        {
            string _sSQL = "";
            try
            {
                if (iMau==0)
                {
                    if (sKieuKN =="1")
                    {
                        if (iSql)
                        {
                            _sSQL = "Persist Security Info = True;data source=" + sServerName + "\\SQLEXPRESS";
                            _sSQL += ";initial catalog=" + sDataBaseName;
                            _sSQL += ";user id=" + sTaikhoan;
                            _sSQL += ";password=" + sMatkhau;
                            _sSQL += ";";
                        }
                        else
                        {
                            _sSQL = "Persist Security Info = True;data source=" + sServerName;
                            _sSQL += ";initial catalog=" + sDataBaseName;
                            _sSQL += ";user id=" + sTaikhoan;
                            _sSQL += ";password=" + sMatkhau;
                            _sSQL += ";";
                        }
                        
                    }
                    else
                    {
                        // This form sets Integrated Security=SSPI, so SqlClient logs in with the
                        // Windows account, and the User ID and Password in the string play no part
                        // in the login.
                        if (iSql)
                            _sSQL = "Server=" + sServerName + "\\SQLEXPRESS;Database=" + sDataBaseName + ";User ID=" + sTaikhoan + ";Password=" + sMatkhau + ";Integrated Security=SSPI";
                        
                        else
                        _sSQL = "Server=" + sServerName + ";Database=" + sDataBaseName + ";User ID=" + sTaikhoan + ";Password=" + sMatkhau + ";Integrated Security=SSPI";
                    }
                }
                else
                {
                    // The local form attaches VPAR_CRM_MAU.mdf from the DataDirectory folder to a
                    // user instance of SQLEXPRESS, and no settings file value is used.
                    _sSQL = "Data Source=.\\SQLEXPRESS;AttachDbFilename=|DataDirectory|VPAR_CRM_MAU.mdf;Integrated Security=True;Connect Timeout=30;User Instance=True";
                }
               
            }
            catch
            {}
            return _sSQL;
        }
 
        #region global control event handlers
        /// <summary>
        /// The startup steps run in this order: build and test the connection string, claim the
        /// single-instance flag, set the quota window, load the account counters, and finally start
        /// the three timers. Any exception, such as a failed test connection, lands in the catch
        /// below, which disables all three timers.
        /// </summary>
        private void frmMain_Load(object sender, System.EventArgs e)
        {
            try 
            {

                if (!ftn.CheckLength(strSQLFile))

                    strSQLFile = System.Windows.Forms.Application.StartupPath.TrimEnd('\\') + "\\LOGINSQL.ZALBEFEN";

                strKetnoi = CreateSQLConnect(strSQLFile);
                // Opening and closing a connection at once tests the connection string; a failure
                // goes straight to the catch.
                SqlConnection cnn = new SqlConnection(strKetnoi);
                cnn.Open();
                cnn.Close();
                iLenhgui = 1;
                string s = "SELECT * FROM HT_HETHONG";
                DataTable dtHth = ftn.DT_DataTable(s, strKetnoi);
                // Only the first HT_HETHONG row is read.
                if (dtHth != null && dtHth.Rows.Count > 0)
                {
                    iNumberEmail = ftn.ObjectToInt(dtHth.Rows[0]["NUMBEREMAIL"]);
                    iNumberTime = ftn.ObjectToInt(dtHth.Rows[0]["NUMBERTIME"]);
                    // DANGDUNGEMAIL works as a database-wide single-instance flag. When another
                    // instance holds it, Load returns before the timers' Enabled flags are set
                    // here, so it stops them. Exit and FormClosed clear the flag only when this
                    // instance set it.
                    if (ftn.ObjectToInt(dtHth.Rows[0]["DANGDUNGEMAIL"])==1)
                    {
                        tSend.Enabled = false;
                        TimeRead.Enabled = false;
                        chTime.Enabled = false;
                        System.Windows.Forms.MessageBox.Show("Đang có dịch vụ dùng Email");
                        return;
                    }
                        
                    // The flag is written before the timers start, so a second instance that loads
                    // after this point sees 1 and stops.
                    ftn.SQL_ExecuteNonQuery("UPDATE HT_HETHONG SET DANGDUNGEMAIL=1", strKetnoi);
                    bDangDung = true;
                 
                }
                else
                {
                    iNumberEmail = 100;
                    iNumberTime = 10;
                }

                // Example: NUMBERTIME 10 gives 600000 ms, so chTime_Tick resets the counters every
                // 10 minutes. A NUMBERTIME of 0 gives interval 0, which Timer rejects with an
                // exception; the catch below then disables all timers.
                chTime.Interval = iNumberTime * 60000;
                s = "SELECT * FROM PQ_NGUOIDUNG_EMAIL";
                DataTable dt= ftn.DT_DataTable(s,strKetnoi);
                if (dt != null && dt.Rows.Count > 0)
                {
            
                     // When PQ_NGUOIDUNG_EMAIL is empty, dsAcountSend stays null, and tSend_Tick
                     // sends nothing until chTime_Tick finds an account.
                     dsAcountSend = new aCountEmail[dt.Rows.Count];
                      for (int i = 0; i < dt.Rows.Count; i++)
                      {
                          dsAcountSend[i].sAcount = ftn.ObjectToString(dt.Rows[i]["EMAIL"]);
                          dsAcountSend[i].iNumberCount=0;
                      }
                }
                // The timers are enabled only after every step above has succeeded.
                tSend.Enabled = true;
                TimeRead.Enabled = true;
                chTime.Enabled = true;
            }
            catch (System.Exception ex)
            {
                tSend.Enabled = false;
                TimeRead.Enabled = false;
                chTime.Enabled = false;
                System.Windows.Forms.MessageBox.Show(ex.Message);

            }
           
         }
        /// <summary>
        /// Loads one account's SMTP settings into the ref arguments and returns true. It returns
        /// false when the id matches no row or when a step throws. It also stores the account's
        /// EMAIL in sTaikhoangui for SendMail.
        /// </summary>
        private bool GetEmailOption(int iTaikhoan,ref string _smtps,ref string _smtpp,ref string _us,ref string _pa,ref bool _ssl,ref bool _pop,ref int _iDTTC)
        {
            try 
            {
              // The account is picked by A_NGUOIDUNG_EMAIL, which tSend_Tick passes from the
              // TAIKHOANGUI column of the TH_EMAIL row.
              DataTable dt1 = ftn.DT_DataTable("SELECT TOP 1 * FROM PQ_NGUOIDUNG_EMAIL WHERE A_NGUOIDUNG_EMAIL=" + iTaikhoan, strKetnoi);
               if (dt1 != null && dt1.Rows.Count > 0)
                {
                     _smtps = ftn.ObjectToString(dt1.Rows[0]["SMTPSERVER"]);
                     _smtpp = ftn.ObjectToString(dt1.Rows[0]["SMTPPORT"]);
                     _us = ftn.ObjectToString(dt1.Rows[0]["USEREMAIL"]);
                     _pa = ftn.ObjectToString(dt1.Rows[0]["PASSWORD"]);
                     // Stored passwords are decrypted with the same helper and key as the settings
                     // file password.
                     if (ftn.CheckLength(_pa))
                         _pa = ftn.Decrypt(_pa, "Vpar");
                     _ssl = ftn.ObjectToBool(dt1.Rows[0]["SSL"],true);
                     _pop = ftn.ObjectToBool(dt1.Rows[0]["POPIMAP"], false);
                     sTaikhoangui = ftn.ObjectToString(dt1.Rows[0]["EMAIL"]);
                     _iDTTC = ftn.ObjectToInt(dt1.Rows[0]["ID_DTTC"]);
                     return true;
                }
                return false;
            }
            catch 
            {
                return false;
            }
        }
      
        /// <summary>
        /// Sends one message through Chilkat MailMan and returns whether the send succeeded. The
        /// steps are: check the recipients, load the account with GetEmailOption, build the body,
        /// add recipients and attachments, set the sender name, then send. The body is the stored
        /// HTML or the wrapped text plus a signature, chosen by iThumau. Any exception shows a
        /// message box and returns false, which tSend_Tick counts as a failed send.
        /// </summary>
        private bool SendMail(int _iTaikhoan,string _Nguoinhan,string _CC,string _BCC,string _Dinhkem,string _Tieude,string _Noidung,string _HtmlCode,int _iDTTC)

        {
                  try 
                  {
 
                    // String concatenation turns null parts into empty ones, so only the length
                    // test can stop the call. Any one of the three fields is enough.
                    string sAllRecipients = _Nguoinhan + _CC + _BCC;

                      if ( sAllRecipients== null || sAllRecipients.Length==0)
                      {
                          MessageBox.Show(this, "Bạn chưa xác định người nhận", "Gửi email", MessageBoxButtons.OK, MessageBoxIcon.Error);
                          return false;
                  
                    }
                    bool success = false;
                    MailMan mailman = new MailMan();
                    success = mailman.UnlockComponent("CHILKAT_UNLOCK_CODE");

                    string sHost = "";
                    string sPort ="";
                    string sUsername = "";
                    string sPassword = "";
                    bool bSSL=false;
                    bool bPOPIMAP=false;
                    int iDTTC = 0;
                    // Without its account row the mail is not sent.
                    if (!GetEmailOption(_iTaikhoan, ref sHost, ref sPort, ref sUsername, ref sPassword, ref bSSL, ref bPOPIMAP, ref iDTTC))
                        return false;

                    
                    mailman.SmtpHost = sHost;
                    mailman.SmtpPort = ftn.ObjectToInt(sPort);
                    mailman.SmtpSsl =bSSL;
                    mailman.SmtpUsername = sUsername;
                    mailman.SmtpPassword = sPassword;

                    Email email = new Email();
                    email.UnlockComponent("CHILKAT_UNLOCK_CODE");
                    // Text line breaks become HTML breaks because the text goes into an HTML body
                    // below.
                    _Noidung = _Noidung.Replace("\r\n", "<br>");
                    
                    // The signature comes from the first PQ_NGUOIDUNG row with the account's
                    // ID_DTTC; with no such row the signature is empty.
                    string s = "SELECT * FROM PQ_NGUOIDUNG WHERE ID_DTTC=" + iDTTC;
                    DataTable dtCK = ftn.DT_DataTable(s, strKetnoi);
                    string sCK = "";
                    if (dtCK != null && dtCK.Rows.Count > 0)
                    {
                        sCK = ftn.ObjectToString(dtCK.Rows[0]["HTMLCHUKY"]);
                    }
                    sCK = sCK.Replace("\r\n", "<br>");
                 // iThumau belongs to the TH_EMAIL row that tSend_Tick is sending. getEmail stores
                 // received HTML mail with THUMAU=1.
                 if (iThumau==1)
                 {
                    email.SetHtmlBody(_HtmlCode);
                }
                 else
                 {
                    email.SetHtmlBody("<html><HEAD> </HEAD><BODY>" + _Noidung + "<H5>" + sCK +"</H5><HR>"
                                                                    + "<H5> </SPAN></SPAN></SPAN></B><![endif]><B><a style=\"color: blue; text-decoration: underline; text-underline: single\" href=\"http://www.vendor.example\">Email này được gửi bằng Vpar</a><o:p></o:p></SPAN></B>"
                                                                    + "<B style=\"mso-bidi-font-weight: normal\"><SPAN lang=VI style=\"FONT-SIZE: 10pt; LINE-HEIGHT: 115%; FONT-FAMILY: Tahoma\"><o:p></H5></BODY></html>");
                 }
                                      
                    email.Subject = _Tieude;
                    

                    _Nguoinhan = _Nguoinhan.Replace(";", ",");
                    _Nguoinhan = _Nguoinhan.Trim(',');

                    if (_Nguoinhan.Length > 0)
                        email.AddMultipleTo(_Nguoinhan);

                    _CC = _CC.Replace(";", ",");
                    _CC = _CC.Trim(',');

                    if (_CC.Length > 0)
                        email.AddMultipleCC(_CC);

                    _BCC = _BCC.Replace(";", ",");
                    _BCC = _BCC.Trim(',');

                    if (_BCC.Length > 0)
                        email.AddMultipleBcc(_BCC);

                    // The sender address is the one GetEmailOption has just stored.
                    email.From = "<" + sTaikhoangui + ">";
                 
                    // From File 
                    string[] _dsFilename = _Dinhkem.Split('|');
                    

                    foreach (string sFilename in _dsFilename)
                    {
                        try
                        {

                            string sFile = System.IO.Path.GetFullPath(sFilename);


                            if (File.Exists(sFile) == true)
                            {
                                email.AddFileAttachment(sFile);

                            }
                        }
                        catch { }
                    }
                   // The display name uses the row's ID_DTTC argument, while the signature above
                   // uses the account's ID_DTTC.
                   s = "SELECT TENDTTC FROM DM_DTTC WHERE ID_DTTC="+_iDTTC;
                   DataTable dt= ftn.DT_DataTable(s,strKetnoi);
                   if (dt != null && dt.Rows.Count > 0)
                  
                    {
                       email.FromName = ftn.ObjectToString(dt.Rows[0]["TENDTTC"]);
                    }
                    
                    success =mailman.SendEmail(email);
                    // Lets the message loop run after each send, so the tray icon and menu keep
                    // responding during a long pass. Timer ticks can also run here.
                    Application.DoEvents();
                 
                    if (success != true)
                    {
                        return false;
                    }
                    
                    return true;
                }
                catch(Exception ex) 
                { 
                    MessageBox.Show(ex.Message);
                    return false;
                }
              
           
        }
        /// <summary>
        /// Show this error in a suitable manner
        /// </summary>
        /// <param name="_errmess">The error string to show</param>
        private void ShowErrorMess(string _errmess)
        {
            string msg = _errmess;
            if (msg == null) msg = "Vpar-Email:" + System.Environment.NewLine + "Unknow error!";
            // The library's log label is replaced by the form's own caption text before the error
            // box is shown.
            msg = msg.Replace("ChilkatLog:", "Vpar-Email © 2009:");
            msg = msg.Replace("DllDate: Mar  3 2008", "Vpar-Email Date Versions 01-January-2009");

            System.Windows.Forms.MessageBox.Show(msg, "Vpar-Email", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        /// <summary>
        /// Path of the file that AttachFile wrote last.
        /// </summary>
        string sFileAt = null;
        /// <summary>
        /// Writes one attachment's bytes into the HopDong folder under the startup path, keeping
        /// only the file name part, so SendMail finds it by the path tSend_Tick builds. An existing
        /// file of that name is deleted first, because FileMode.CreateNew fails when the file
        /// exists. Errors are shown and then rethrown to tSend_Tick.
        /// </summary>
        private void AttachFile(string sFile,byte[] arrFile)
        {

            try
            {
                sFileAt = System.Windows.Forms.Application.StartupPath + "\\HopDong\\";
                if (sFileAt.Length > 0)
                {
                    if (!System.IO.Directory.Exists(sFileAt))
                    {
                        System.IO.Directory.CreateDirectory(sFileAt);
                    }

                    // Example: "C:\docs\a.pdf" is written as StartupPath\HopDong\a.pdf. Two rows
                    // with the same file name in different folders end up writing the same file.
                    sFileAt = sFileAt + System.IO.Path.GetFileName(sFile);

                    if (System.IO.File.Exists(sFileAt))
                    {
                        System.IO.File.Delete(sFileAt);
                    }

                    System.IO.FileStream fsOut = new System.IO.FileStream(sFileAt, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write);

                    fsOut.Write(arrFile, 0, arrFile.Length);

                    fsOut.Close();
                }
            }

            catch (Exception Ex)
            {
                MessageBox.Show(Ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Guards against re-entry: the timer is disabled while a pass runs and is re-enabled only
        /// at the bottom. Every early "return" inside the loop leaves tSend disabled, so sending
        /// stops until chTime_Tick starts a new window and enables it again.
        /// </summary>
        private void tSend_Tick(object sender, System.EventArgs e)
        {
            tSend.Enabled = false;
            // Nothing is sent while dsAcountSend is null. In that case control still reaches the
            // re-enable at the end, so tSend keeps ticking.
            if (iLenhgui == 1 && dsAcountSend != null)
            {
                int i = 0;
               
                    // Every pending row is read again on each pass. A row is finished only by the
                    // status updates below, so a row left pending is picked up again about a
                    // second later.
                    string s = "SELECT * FROM dbo.TH_EMAIL WHERE   (TRANGTHAI = 0)";
                    DataTable dt = ftn.DT_DataTable(s, strKetnoi);
                    int iNumberEmailSend = 1;
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        for (int j = 0; j < dt.Rows.Count; j++)
                        {
                            // Finds the address of this row's sending account and its index in
                            // dsAcountSend. When several entries share that address, the last one
                            // wins.
                            s = "SELECT     dbo.PQ_NGUOIDUNG_EMAIL.EMAIL FROM         dbo.TH_EMAIL LEFT OUTER JOIN dbo.PQ_NGUOIDUNG_EMAIL ON dbo.TH_EMAIL.TAIKHOANGUI = dbo.PQ_NGUOIDUNG_EMAIL.A_NGUOIDUNG_EMAIL WHERE dbo.TH_EMAIL.A_TH_EMAIL=" + ftn.ObjectToInt(dt.Rows[j]["A_TH_EMAIL"]) + "";
                            DataTable dt1 = ftn.DT_DataTable(s, strKetnoi);

                            if (dt1 != null && dt1.Rows.Count > 0)
                            {
                                for (int k = 0; k < dsAcountSend.Length; k++)
                                {
                                    if (dsAcountSend[k].sAcount == ftn.ObjectToString(dt1.Rows[0]["EMAIL"]))
                                    {
                                        i = k;
                                    }
                                }


                            }
                            // The quota is checked for each row before any work on it. Reaching it
                            // ends the whole pass, including rows that use other accounts.
                            if (dsAcountSend[i].iNumberCount >= iNumberEmail)
                            {
                            return;
                            }
                    
                         iThumau=ftn.ObjectToInt( dt.Rows[j]["THUMAU"]);
                    
                            iNumberEmailSend = ftn.ObjectToInt(dt.Rows[j]["NUMBEREMAIL"]);
                            DataTable dt2 = ftn.DT_DataTable("SELECT * FROM TH_EMAIL_FILE WHERE J_TH_EMAIL=" + ftn.ObjectToInt(dt.Rows[j]["A_TH_EMAIL"]), strKetnoi);
                            // sFilename collects '|'-terminated paths in the HopDong folder,
                            // matching what AttachFile writes, and SendMail splits it again.
                            // Example: FILENAME values "C:\a.doc" and "b.pdf" give
                            // "...\HopDong\a.doc|...\HopDong\b.pdf|".
                            string _file = System.Windows.Forms.Application.StartupPath + "\\HopDong\\";
                            string sFilename = "";
                           
                            if (dt2 != null && dt2.Rows.Count > 0)
                            {
                                for (int k = 0; k < dt2.Rows.Count; k++)
                                {
                                    // A row with an empty FILENAME adds no path and writes no
                                    // file.
                                    if (ftn.ObjectToString(dt2.Rows[k]["FILENAME"]) != "")
                                    {
                                        sFilename = sFilename + _file + System.IO.Path.GetFileName(ftn.ObjectToString(dt2.Rows[k]["FILENAME"])) + "|";
                                        // A null IMAGES value is written as an empty file.
                                        AttachFile(ftn.ObjectToString(dt2.Rows[k]["FILENAME"]), dt2.Rows[k]["IMAGES"] as byte[] ?? new byte[0]);
                                    }
                                }


                            }
                          
                            // When GUIDICHDANH is 1, each pending linked customer and each pending
                            // linked TH_HOSODTDTC contact gets a personal copy, with "_#KH" in the
                            // subject, text and HTML replaced by the recipient's name. With any
                            // other value, the mail goes to the EMAILCHUAGUI list without
                            // replacement.
                            if (ftn.ObjectToInt(dt.Rows[j]["GUIDICHDANH"])==1)
                            {
                                // Each flag becomes 1 only when its query finds no pending
                                // recipient. A TH_EMAIL row is therefore closed only on a pass
                                // where both lists are already empty.
                                int iTrangthai1 = 0;
                                int iTrangthai2 = 0;
                                // Only links still pending (TRANGTHAI=0) whose customer email
                                // contains '@' are selected.
                                s = "SELECT     dbo.TH_HOSOKHACHHANG.TENKHACHHANG, dbo.TH_HOSOKHACHHANG.EMAIL,dbo.TH_EMAIL_KH.A_TH_EMAIL_KH FROM         dbo.TH_EMAIL_KH LEFT OUTER JOIN " +

                                    " dbo.TH_HOSOKHACHHANG ON dbo.TH_EMAIL_KH.J_HOSOKHACHHANG = dbo.TH_HOSOKHACHHANG.A_HOSOKHACHHANG WHERE     (dbo.TH_HOSOKHACHHANG.EMAIL LIKE N'%@%') AND ( dbo.TH_EMAIL_KH.J_TH_EMAIL=" + ftn.ObjectToInt(dt.Rows[j]["A_TH_EMAIL"]) + ") AND (dbo.TH_EMAIL_KH.TRANGTHAI=0)";

                                DataTable dtds = ftn.DT_DataTable(s, strKetnoi);
                                if (dtds != null && dtds.Rows.Count > 0)
                                {
                                    for (int k = 0; k < dtds.Rows.Count; k++)
                                    {
                                        // The counter goes up before the send, so a failed SendMail
                                        // still uses up quota. The recipient row is marked sent
                                        // (TRANGTHAI=1) only when the send succeeded; a failed one
                                        // is tried again on a later pass.
                                        dsAcountSend[i].iNumberCount = dsAcountSend[i].iNumberCount+1;
                                           if (SendMail(ftn.ObjectToInt(dt.Rows[j]["TAIKHOANGUI"]), ftn.ObjectToString(dtds.Rows[k]["EMAIL"]), ftn.ObjectToString(dt.Rows[j]["DONGGUICC"]), ftn.ObjectToString(dt.Rows[j]["DONGGUIBCC"]), sFilename, ftn.ObjectToString(dt.Rows[j]["TIEUDE"]).Replace("_#KH", ftn.ObjectToString(dtds.Rows[k]["TENKHACHHANG"])), ftn.ObjectToString(dt.Rows[j]["NOIDUNG"]).Replace("_#KH", ftn.ObjectToString(dtds.Rows[k]["TENKHACHHANG"])), ftn.ObjectToString(dt.Rows[j]["HTMLCODE"]).Replace("_#KH", ftn.ObjectToString(dtds.Rows[k]["TENKHACHHANG"])), ftn.ObjectToInt(dt.Rows[j]["ID_DTTC"])) == true)
                                        {
                                              // The update uses the link row's own key, so it
                                              // finishes only this recipient.
                                              s = "UPDATE TH_EMAIL_KH SET TRANGTHAI=1 WHERE A_TH_EMAIL_KH=" + ftn.ObjectToInt(dtds.Rows[k]["A_TH_EMAIL_KH"]);
                                              ftn.SQL_ExecuteNonQuery(s, strKetnoi);
                                        }
                                              if (dsAcountSend[i].iNumberCount>=iNumberEmail)
                                        
                                            return;
                                    }

                                }
                                else
                                    iTrangthai1 = 1;

                            s = "SELECT     dbo.TH_HOSODTDTC.TENDTDTC, dbo.TH_HOSODTDTC.EMAIL,dbo.TH_EMAIL_DTDTC.A_TH_EMAIL_DTDTC FROM         dbo.TH_EMAIL_DTDTC LEFT OUTER JOIN " +

                                   " dbo.TH_HOSODTDTC ON dbo.TH_EMAIL_DTDTC.J_HOSODTDTC = dbo.TH_HOSODTDTC.A_HOSODTDTC WHERE     (dbo.TH_HOSODTDTC.EMAIL LIKE N'%@%') AND ( dbo.TH_EMAIL_DTDTC.J_TH_EMAIL=" + ftn.ObjectToInt(dt.Rows[j]["A_TH_EMAIL"]) + ") AND (dbo.TH_EMAIL_DTDTC.TRANGTHAI=0)";

                            dtds = ftn.DT_DataTable(s, strKetnoi);
                                    if (dtds != null && dtds.Rows.Count > 0)
                            {
                                for (int k = 0; k < dtds.Rows.Count; k++)
                                {
                                    dsAcountSend[i].iNumberCount = dsAcountSend[i].iNumberCount+1;
                                        if (SendMail(ftn.ObjectToInt(dt.Rows[j]["TAIKHOANGUI"]), ftn.ObjectToString(dtds.Rows[k]["EMAIL"]), ftn.ObjectToString(dt.Rows[j]["DONGGUICC"]), ftn.ObjectToString(dt.Rows[j]["DONGGUIBCC"]), sFilename, ftn.ObjectToString(dt.Rows[j]["TIEUDE"]).Replace("_#KH", ftn.ObjectToString(dtds.Rows[k]["TENDTDTC"])), ftn.ObjectToString(dt.Rows[j]["NOIDUNG"]).Replace("_#KH", ftn.ObjectToString(dtds.Rows[k]["TENDTDTC"])), ftn.ObjectToString(dt.Rows[j]["HTMLCODE"]).Replace("_#KH", ftn.ObjectToString(dtds.Rows[k]["TENDTDTC"])), ftn.ObjectToInt(dt.Rows[j]["ID_DTTC"])) == true)
                                        {
                                        s = "UPDATE TH_EMAIL_DTDTC SET TRANGTHAI=1 WHERE A_TH_EMAIL_DTDTC=" + ftn.ObjectToInt(dtds.Rows[k]["A_TH_EMAIL_DTDTC"]);
                                        ftn.SQL_ExecuteNonQuery(s, strKetnoi);
                                        }
                                        if (dsAcountSend[i].iNumberCount >= iNumberEmail)
                                            return;

                                }

                            }
                                    else
                                        iTrangthai2 = 1;
                                // Example: pass one sends to three customers and two contacts, and
                                // all sends succeed. Pass two finds both lists empty and sets
                                // TRANGTHAI=1 and ID_LOAIMAIL=1 on the TH_EMAIL row.
                                if (iTrangthai1 == 1 && iTrangthai2 == 1)
                                {
                                    ftn.SQL_ExecuteNonQuery("UPDATE TH_EMAIL SET TRANGTHAI=1,ID_LOAIMAIL=1 WHERE A_TH_EMAIL=" + ftn.ObjectToInt(dt.Rows[j]["A_TH_EMAIL"]), strKetnoi);
                                }
                            
                        }
                        else
                        {
                            // In non-directed mode the pending recipients are kept as a comma list
                            // in EMAILCHUAGUI. After each send, the list is rewritten to the
                            // addresses still left, and ID_LOAIMAIL is set to 4. Example: "a,b,c"
                            // after sending to "a" becomes "b,c". An address whose send failed
                            // stays at the front of the list for a later pass. After the last one,
                            // when none failed, the list is cleared and the row is marked sent with
                            // ID_LOAIMAIL=1.
                            string sEmailCha = ftn.ObjectToString(dt.Rows[j]["EMAILCHUAGUI"]);
                            string sLoi = "";
                           
                            // Split always returns at least one element, so an empty EMAILCHUAGUI
                            // yields a single empty address. An empty address is never added to
                            // the failed list.
                            string[] dsEmail = sEmailCha.Split(',');
                            if (dsEmail.Length > 0)
                            {
                                for (int k = 0; k < dsEmail.Length; k++)
                                    {
                                      
                                        if (SendMail(ftn.ObjectToInt(dt.Rows[j]["TAIKHOANGUI"]), dsEmail[k], ftn.ObjectToString(dt.Rows[j]["DONGGUICC"]), ftn.ObjectToString(dt.Rows[j]["DONGGUIBCC"]), sFilename, ftn.ObjectToString(dt.Rows[j]["TIEUDE"]), ftn.ObjectToString(dt.Rows[j]["NOIDUNG"]), ftn.ObjectToString(dt.Rows[j]["HTMLCODE"]), ftn.ObjectToInt(dt.Rows[j]["ID_DTTC"])) == true)
                                    {
                                         
                                    }
                                    else if (dsEmail[k].Length > 0)
                                        sLoi = sLoi + dsEmail[k] + ",";
                                    // In this mode the counter goes up after the send. The list is
                                    // rewritten before the quota test, so an early return keeps
                                    // only the unsent addresses.
                                    dsAcountSend[i].iNumberCount = dsAcountSend[i].iNumberCount + 1;
                                    // Only the last address can close the row, and only when no
                                    // earlier address failed.
                                    if (k == dsEmail.Length-1 && sLoi.Length == 0)
                                    {
                                        ftn.SQL_ExecuteNonQuery("UPDATE TH_EMAIL SET TRANGTHAI=1,ID_LOAIMAIL=1,EMAILCHUAGUI=N'' WHERE A_TH_EMAIL=" + ftn.ObjectToInt(dt.Rows[j]["A_TH_EMAIL"]), strKetnoi);
                                    }
                                    else
                                    {
                                        string sChuagui = sLoi;
                                        for (int l = k + 1; l < dsEmail.Length; l++)
                                        {
                                            sChuagui = sChuagui + dsEmail[l] + ",";
                                        }
                                        sChuagui = sChuagui.TrimEnd(',');

                                        ftn.SQL_ExecuteNonQuery("UPDATE TH_EMAIL SET EMAILCHUAGUI=N'" + sChuagui.Replace("'", "''") + "',ID_LOAIMAIL=4 WHERE A_TH_EMAIL=" + ftn.ObjectToInt(dt.Rows[j]["A_TH_EMAIL"]), strKetnoi);
                                    }
                                    if (dsAcountSend[i].iNumberCount >= iNumberEmail)
                                        return;
                                   
                                    }
                                }
                            }
                              
                          }

                    }
                  
            }
            tSend.Enabled = true;
        }
        /// <summary>
        /// Joins the elements from _iStart up to, but not including, _iEnd with commas. Example:
        /// {"a","b","c"} with 0 and 2 gives "a,b"; equal bounds give "".
        /// </summary>
        private string getEmail(string[] _sDsEmail,int _iStart,int _iEnd)
        {
            string _sEmail = "";
            for (int i=_iStart;i<_iEnd;i++)
            {
                _sEmail = _sEmail + _sDsEmail[i]+",";
            }
           _sEmail = _sEmail.TrimEnd(',');
           return _sEmail;
        }

        private void mnConnect_Click(object sender, System.EventArgs e)
        {
            // The login dialog gets the same settings file path that Load read.
            VparFromD.frmLogin _FtnForm = new VparFromD.frmLogin(strSQLFile);

            DialogResult dl = _FtnForm.ShowDialog();
            if (dl == DialogResult.OK)
            {
                MessageBox.Show("Kết nối thành công");
            }
        }

        /// <summary>
        /// Runs a query on each mouse move over the tray icon. The tooltip shows a "sending" text
        /// when any TH_EMAIL row is still pending, otherwise a "no new requests" text.
        /// </summary>
        private void vpar_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            string s = "SELECT * FROM TH_EMAIL WHERE TRANGTHAI=0";
            DataTable dt= ftn.DT_DataTable(s,strKetnoi);
            if (dt != null && dt.Rows.Count > 0)
            {
                vpar.Text = "Đang gửi Email";
            }
            else vpar.Text = "Không có yêu cầu mới gửi Email";

        }

        private void mnuTrangthai_Click(object sender, System.EventArgs e)
        {
            this.Show();
        }

        /// <summary>
        /// Starts a new quota window every iNumberTime minutes. It rebuilds the per-account
        /// counters from PQ_NGUOIDUNG_EMAIL, which drops any count already used. It also sets
        /// iLenhgui back to 1 and turns tSend back on so tSend_Tick will send again.
        /// </summary>
        private void chTime_Tick(object sender, System.EventArgs e)
        {
            iLenhgui=1;
            tSend.Enabled = true;
            string s = "SELECT * FROM PQ_NGUOIDUNG_EMAIL";
            DataTable dt = ftn.DT_DataTable(s, strKetnoi);
            if (dt != null && dt.Rows.Count > 0)
            {
                // When PQ_NGUOIDUNG_EMAIL returns no rows, the old array and its counts are kept.
                dsAcountSend = new aCountEmail[dt.Rows.Count];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dsAcountSend[i].sAcount = ftn.ObjectToString(dt.Rows[i]["EMAIL"]);
                    dsAcountSend[i].iNumberCount = 0;
                }
            }
        }

        /// <summary>
        /// Runs on every close, including closes not started from the menu, and clears the flag
        /// only when this instance set it.
        /// </summary>
        private void frmMain_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            if (bDangDung)
            ftn.SQL_ExecuteNonQuery("UPDATE HT_HETHONG SET DANGDUNGEMAIL=0", strKetnoi);  
        }

        /// <summary>
        /// Downloads every message in the mailbox, newest first, and deletes each one on the server
        /// once getEmail has stored it. An exception part way through still ends the session, so
        /// the already deleted messages are removed and the rest stay on the server. APOP login is
        /// always used.
        /// </summary>
        private int FuncReadEmail(string mailserver, int port, string username, string password, bool ssl,int _iDTTC)
        {
            //ParseNET
            Quiksoft.EasyMail.Parse.License.Key = "QUIKSOFT_LICENSE_KEY";
            //POP3
            Quiksoft.EasyMail.POP3.License.Key = "QUIKSOFT_LICENSE_KEY";
            //SSL
            Quiksoft.EasyMail.SSL.License.Key = "QUIKSOFT_LICENSE_KEY";

            Quiksoft.EasyMail.POP3.POP3 pop3Session = new Quiksoft.EasyMail.POP3.POP3();
            int _iCountNewEmail = 0;
            Quiksoft.EasyMail.SSL.SSL sslLayer = new Quiksoft.EasyMail.SSL.SSL();

            try
            {
                //Setup our memory stream for message downloads
                System.IO.MemoryStream stream = new System.IO.MemoryStream();
                //Connect to POP3 server with or without SSL
                if (ssl)
                {
                    pop3Session.Connect(mailserver, port, sslLayer.GetInterface());
                }
                else

                    pop3Session.Connect(mailserver, port);
                pop3Session.Login(username, password, Quiksoft.EasyMail.POP3.AuthMode.APOP);
             // Get new message count
                int msgCount = pop3Session.GetMessageCount();
                
                // The return value is the message count reported at login, not the number stored.
                // On failure the rethrow below means no count is returned.
                _iCountNewEmail = msgCount;
                for (int x = msgCount; x >= 1; x--)
                {
                    //Clear memory stream for next message
                    stream.SetLength(0);
                    // Each message is downloaded into the reused stream, which is emptied before
                    // and rewound after, so the parser reads only this message from its start.
                    pop3Session.DownloadMessage(x, stream);
                    //Reset position in memory stream
                    stream.Position = 0;
                   
                    //Create EmailMessage object based on memory stream
                    Quiksoft.EasyMail.Parse.EmailMessage email = new Quiksoft.EasyMail.Parse.EmailMessage(stream);

                    // getEmail runs before DeleteMessage, so a message whose storing throws is not
                    // deleted and the loop stops there.
                    getEmail(email,_iDTTC,username);
                    pop3Session.DeleteMessage(x);
                }
               pop3Session.Disconnect();
            }
            catch (System.Exception)
            {
                try { pop3Session.Disconnect(); }
                catch { }
                // Rethrown to TimeRead_Tick, which discards it and goes on with the next account.
                throw;
            }
            
            return _iCountNewEmail;

        }
        /// <summary>
        /// Stores one downloaded message as a TH_EMAIL row with TRANGTHAI=1, so tSend_Tick never
        /// picks it up. A second transaction then adds link rows and stores the attachments. A
        /// sender that matches a TH_HOSODTDTC row is linked to that contact and its customer; any
        /// other sender gets a customer link with id 0. A message whose From address equals the
        /// login user name is not stored.
        /// </summary>
        private void getEmail(Quiksoft.EasyMail.Parse.EmailMessage _zalbefenEmail,int _iDTTC,string _us)
        {
            string sEmail = "";
            string dongguiCC = "";
            string dongguiBCC = "";
            string sEmailNhan = "";
            string nTieude="";
            string sHtmlCode = "";
            string sEmailIncludeName="";
            string nguonthongtin="TEXT";
            DateTime nNgaygui=DateTime.Now;
            int iHoSoDTDTC =0;
            int iHosoKH=0;
            int iEmail=0;
            // Sender Address
            _zalbefenEmail.From.MoveNext();
            Quiksoft.EasyMail.Parse.Address  _zalbefenFromAddress= (Quiksoft.EasyMail.Parse.Address)_zalbefenEmail.From.Current;
            sEmail = _zalbefenFromAddress.EmailAddress;
            sEmailIncludeName = _zalbefenFromAddress.Name;
            nTieude = _zalbefenEmail.Subject;
            //To Address List
            foreach (Quiksoft.EasyMail.Parse.Address _zalbefenToAddress in _zalbefenEmail.To)
            {
                // Addresses are joined with commas and no spaces.
                if (sEmailNhan.Length > 0) sEmailNhan += ",";
                sEmailNhan += _zalbefenToAddress.EmailAddress;

            }

            //CC address
            foreach (Quiksoft.EasyMail.Parse.Address _zalbefenCC in _zalbefenEmail.CC)
            {
                if (dongguiCC.Length > 0) dongguiCC += ",";
                dongguiCC += _zalbefenCC.EmailAddress;
            }

            //BCC Address
            foreach (Quiksoft.EasyMail.Parse.Address _zalbefenBCC in _zalbefenEmail.BCC)
            {
                if (dongguiBCC.Length > 0) dongguiBCC += ",";
                dongguiBCC += _zalbefenBCC.EmailAddress;
            }

            //Date Parse
         Quiksoft.EasyMail.Parse.MailDate _zalbefenSentDate = _zalbefenEmail.Date;
         
         // The sent date is stored converted to UTC.
         nNgaygui = _zalbefenSentDate.Date.ToUniversalTime();


           // Get HTML mail body
            Quiksoft.EasyMail.Parse.BodyPart _zalbefenBPHTML = _zalbefenEmail.BodyParts.GetBodyPart(Quiksoft.EasyMail.Parse.BodyPartFormat.HTML);
            // An HTML body part is used when present. Otherwise every TEXT part is joined, each
            // preceded by "\r\n". Example: parts "A" and "B" give "\r\nA\r\nB".
            if (_zalbefenBPHTML != null)
            {
                sHtmlCode = _zalbefenBPHTML.BodyText;
                nguonthongtin = "HTML";
            }
           
            //No HTML mail body
            else
            {
                nguonthongtin="TEXT";
                foreach (Quiksoft.EasyMail.Parse.BodyPart _zalbefenBPTEXT in _zalbefenEmail.BodyParts)
                {
                    if (_zalbefenBPTEXT.Format == Quiksoft.EasyMail.Parse.BodyPartFormat.TEXT)
                        sHtmlCode = sHtmlCode + "\r\n" + _zalbefenBPTEXT.BodyText;
                }
            }
 
            #region Add Mail to database
            if (sEmail != _us)
            {
                string s = "SELECT * FROM TH_HOSODTDTC WHERE EMAIL LIKE N'%"+(sEmail ?? "").Replace("'", "''")+"%'";
                DataTable dt = ftn.DT_DataTable(s,strKetnoi);
                if (dt != null && dt.Rows.Count>0)
                {
                    iHoSoDTDTC = ftn.ObjectToInt(dt.Rows[0]["A_HOSODTDTC"]);
                    iHosoKH = ftn.ObjectToInt(dt.Rows[0]["J_HOSOKHACHHANG"]);
                    string sIDTimMaGui="";
                    if (nguonthongtin == "TEXT")
                    {

                        s = @"INSERT INTO TH_EMAIL(ID_DTTC,ID_LOAIMAIL,NGUOINHAN,DONGGUICC,DONGGUIBCC,TIEUDE,NGAYGUI,NOIDUNG,TRANGTHAI,MAKS) 
                                          VALUES(@ID_DTTC,@ID_LOAIMAIL,@NGUOINHAN,@DONGGUICC,@DONGGUIBCC,@TIEUDE,@NGAYGUI,@NOIDUNG,@TRANGTHAI,@MAKS)";
                        SqlConnection cnn = new SqlConnection(strKetnoi);
                        cnn.Open();
                        SqlTransaction mySqlTransaction = cnn.BeginTransaction();

                        // MAKS gets a new key from GetNewIdInTable, with the ID_DTTC value and a
                        // dot as the prefix argument. That key is how this method later finds the
                        // new row's A_TH_EMAIL.
                        sIDTimMaGui = ftn.GetNewIdInTable("TH_EMAIL", "A_TH_EMAIL", "MAKS", _iDTTC.ToString() + ".", "", strKetnoi, 1);

                            // Insert some data
                            SqlCommand command = new SqlCommand(s, cnn, mySqlTransaction);

                            command.Parameters.Add("@ID_DTTC", SqlDbType.Int, 4, "ID_DTTC").Value = _iDTTC;
                            command.Parameters.Add("@ID_LOAIMAIL", SqlDbType.Int, 4, "ID_LOAIMAIL").Value = 3;
                            // The recipient list is stored with the sender appended in
                            // parentheses. With Size 50 on an NVarChar parameter, ADO.NET sends at
                            // most 50 characters.
                            command.Parameters.Add("@NGUOINHAN", SqlDbType.NVarChar, 50, "NGUOINHAN").Value = sEmailNhan + "(Gui từ địa chỉ:" + sEmail + ")";
                            command.Parameters.Add("@DONGGUICC", SqlDbType.NVarChar, 200, "DONGGUICC").Value = dongguiCC;
                            command.Parameters.Add("@DONGGUIBCC", SqlDbType.NVarChar, 200, "DONGGUIBCC").Value = dongguiBCC;
                            command.Parameters.Add("@TIEUDE", SqlDbType.NVarChar, 200, "TIEUDE").Value = nTieude;
                            command.Parameters.Add("@NGAYGUI", SqlDbType.DateTime, 8, "NGAYGUI").Value = nNgaygui;
                            // Size 4000 likewise caps NOIDUNG at 4000 characters for text mail.
                            command.Parameters.Add("@NOIDUNG", SqlDbType.NVarChar, 4000, "NOIDUNG").Value = sHtmlCode;
                            command.Parameters.Add("@TRANGTHAI", SqlDbType.Bit, 1, "TRANGTHAI").Value = 1;
                            command.Parameters.Add("@MAKS", SqlDbType.NVarChar, 50, "MAKS").Value = sIDTimMaGui;
                            command.ExecuteNonQuery();
                            mySqlTransaction.Commit();
                            cnn.Close();
                    }
                    else
                    {
                        // HTML mail stores the same text in HTMLCODE and NOIDUNG and sets
                        // THUMAU=1, the value that makes SendMail use HTMLCODE as the body.
                        s = @"INSERT INTO TH_EMAIL(ID_DTTC,ID_LOAIMAIL,NGUOINHAN,DONGGUICC,DONGGUIBCC,TIEUDE,NGAYGUI,HTMLCODE,TRANGTHAI,MAKS,THUMAU,NOIDUNG) 
                                          VALUES(@ID_DTTC,@ID_LOAIMAIL,@NGUOINHAN,@DONGGUICC,@DONGGUIBCC,@TIEUDE,@NGAYGUI,@HTMLCODE,@TRANGTHAI,@MAKS,@THUMAU,@NOIDUNG)";
                        SqlConnection cnn = new SqlConnection(strKetnoi);
                        cnn.Open();
                        SqlTransaction mySqlTransaction = cnn.BeginTransaction();
                        sIDTimMaGui = ftn.GetNewIdInTable("TH_EMAIL", "A_TH_EMAIL", "MAKS", _iDTTC.ToString() + ".", "", strKetnoi, 1);

                            // Insert some data
                            SqlCommand command = new SqlCommand(s, cnn, mySqlTransaction);

                            command.Parameters.Add("@ID_DTTC", SqlDbType.Int, 4, "ID_DTTC").Value = _iDTTC;
                            command.Parameters.Add("@ID_LOAIMAIL", SqlDbType.Int, 4, "ID_LOAIMAIL").Value = 3;
                            command.Parameters.Add("@NGUOINHAN", SqlDbType.NVarChar, 50, "NGUOINHAN").Value = sEmailNhan + "(Gui từ địa chỉ:" + sEmail + ")";
                            command.Parameters.Add("@DONGGUICC", SqlDbType.NVarChar, 200, "DONGGUICC").Value = dongguiCC;
                            command.Parameters.Add("@DONGGUIBCC", SqlDbType.NVarChar, 200, "DONGGUIBCC").Value = dongguiBCC;
                            command.Parameters.Add("@TIEUDE", SqlDbType.NVarChar, 200, "TIEUDE").Value = nTieude;
                            command.Parameters.Add("@NGAYGUI", SqlDbType.DateTime, 8, "NGAYGUI").Value = nNgaygui;
                            command.Parameters.Add("@HTMLCODE", SqlDbType.NVarChar).Value = sHtmlCode;
                            command.Parameters.Add("@TRANGTHAI", SqlDbType.Bit, 1, "TRANGTHAI").Value = 1;
                            command.Parameters.Add("@MAKS", SqlDbType.NVarChar, 50, "MAKS").Value = sIDTimMaGui;
                            command.Parameters.Add("@THUMAU", SqlDbType.Bit).Value = 1;
                            command.Parameters.Add("@NOIDUNG", SqlDbType.NVarChar).Value = sHtmlCode;
                            command.ExecuteNonQuery();
                            mySqlTransaction.Commit();
                            cnn.Close();
                    } 
        
                    // Finds the id of the row just inserted through its MAKS value; when nothing
                    // is found, iEmail stays 0.
                    s = "SELECT     A_TH_EMAIL AS EMAIL FROM         dbo.TH_EMAIL WHERE MAKS=N'" + sIDTimMaGui + "'";
                    dt = ftn.DT_DataTable(s, strKetnoi);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        iEmail = ftn.ObjectToInt(dt.Rows[0]["EMAIL"]);

                    }
                    SqlConnection cnn1 = new SqlConnection(strKetnoi);
                    cnn1.Open();
                    SqlCommand cmmd;
                    SqlTransaction mySqlTransaction1 = cnn1.BeginTransaction();
                    // The links and attachments commit together. On any failure they are rolled
                    // back, the TH_EMAIL row above is removed again, and the error goes to the
                    // caller, which then leaves the message on the server.
                    try
                    {
                    s = "INSERT INTO TH_EMAIL_KH(J_TH_EMAIL,J_HOSOKHACHHANG) VALUES(@J_TH_EMAIL,@J_HOSOKHACHHANG)";
                        cmmd = new SqlCommand(s, cnn1, mySqlTransaction1);
                        cmmd.Parameters.Add("@J_TH_EMAIL", SqlDbType.Int, 4, "J_TH_EMAIL").Value = iEmail;
                        cmmd.Parameters.Add("@J_HOSOKHACHHANG", SqlDbType.Int, 4, "J_HOSOKHACHHANG").Value = iHosoKH;
                        cmmd.ExecuteNonQuery();
                        // A contact link is added only when the matched TH_HOSODTDTC row has a
                        // positive id.
                        if (iHoSoDTDTC > 0)
                        {
                            s = "INSERT INTO TH_EMAIL_DTDTC(J_TH_EMAIL,J_HOSODTDTC) VALUES(@J_TH_EMAIL,@J_HOSODTDTC)";
                            cmmd = new SqlCommand(s, cnn1, mySqlTransaction1);
                            cmmd.Parameters.Add("@J_TH_EMAIL", SqlDbType.Int, 4, "J_TH_EMAIL").Value = iEmail;
                            cmmd.Parameters.Add("@J_HOSODTDTC", SqlDbType.Int, 4, "J_HOSODTDTC").Value = iHoSoDTDTC;
                            cmmd.ExecuteNonQuery();
                        }
                       
                        s = "INSERT INTO TH_EMAIL_FILE(PATHFILE,FILENAME,IMAGES,J_TH_EMAIL) VALUES(@PATHFILE,@FILENAME,@IMAGES,@J_TH_EMAIL)";

                        
                        foreach (Quiksoft.EasyMail.Parse.Attachment _zalbefenAttachment in _zalbefenEmail.Attachments)
                        {

                            // Each attachment is saved under StartupPath\ATTACHMENTS with only its
                            // file name. It is then read back with a single Read into a byte
                            // array, which is stored as IMAGES together with the saved path and
                            // the original name.
                            string savePath = System.Windows.Forms.Application.StartupPath + "\\ATTACHMENTS\\" + System.IO.Path.GetFileName(_zalbefenAttachment.Filename);
                            _zalbefenAttachment.Save(savePath, true);
                            System.Windows.Forms.OpenFileDialog m_Dialog = new System.Windows.Forms.OpenFileDialog();
                            m_Dialog.FileName = savePath;
                       // OpenFileDialog.OpenFile opens the file named in FileName for reading
                       // without showing the dialog.
                       System.IO.Stream fs = m_Dialog.OpenFile();
                      int len = Convert.ToInt32(fs.Length);
                        byte[] alldata = new byte[len];
                        fs.Read(alldata, 0, len);


                                cmmd = new SqlCommand(s, cnn1, mySqlTransaction1);
                                cmmd.Parameters.Add("@PATHFILE", SqlDbType.NVarChar, 200, "PATHFILE").Value = savePath;
                                cmmd.Parameters.Add("@FILENAME", SqlDbType.NVarChar, 200, "FILENAME").Value = _zalbefenAttachment.Filename;
                                cmmd.Parameters.Add("@IMAGES", SqlDbType.Image).Value = alldata;
                                cmmd.Parameters.Add("@J_TH_EMAIL", SqlDbType.Int, 4, "J_TH_EMAIL").Value = iEmail;
                                cmmd.ExecuteNonQuery();
                                fs.Close();
                        }    

                        mySqlTransaction1.Commit();

                    }
                    catch (Exception)
                    {
                        mySqlTransaction1.Rollback();
                        cmmd = new SqlCommand("DELETE FROM TH_EMAIL WHERE A_TH_EMAIL=@A_TH_EMAIL", cnn1);
                        cmmd.Parameters.Add("@A_TH_EMAIL", SqlDbType.Int, 4, "A_TH_EMAIL").Value = iEmail;
                        cmmd.ExecuteNonQuery();
                        cnn1.Close();
                        throw;
                    }
                    cnn1.Close();

                }

#endregion
                else
                {

                    // A sender with no match still gets a TH_EMAIL_KH row with customer id 0, and
                    // no contact row is added.
                    iHosoKH = 0;
                 string   sIDTimMaGui = "";
                    if (nguonthongtin == "TEXT")
                    {
                        s = @"INSERT INTO TH_EMAIL(ID_DTTC,ID_LOAIMAIL,NGUOINHAN,DONGGUICC,DONGGUIBCC,TIEUDE,NGAYGUI,NOIDUNG,TRANGTHAI,MAKS) 
                                          VALUES(@ID_DTTC,@ID_LOAIMAIL,@NGUOINHAN,@DONGGUICC,@DONGGUIBCC,@TIEUDE,@NGAYGUI,@NOIDUNG,@TRANGTHAI,@MAKS)";
                        SqlConnection cnn = new SqlConnection(strKetnoi);
                        cnn.Open();
                        SqlTransaction mySqlTransaction = cnn.BeginTransaction();



                        sIDTimMaGui = ftn.GetNewIdInTable("TH_EMAIL", "A_TH_EMAIL", "MAKS", _iDTTC.ToString() + ".", "", strKetnoi, 1);

                            // Insert some data
                            SqlCommand command = new SqlCommand(s, cnn, mySqlTransaction);

                            command.Parameters.Add("@ID_DTTC", SqlDbType.Int, 4, "ID_DTTC").Value = _iDTTC;
                            command.Parameters.Add("@ID_LOAIMAIL", SqlDbType.Int, 4, "ID_LOAIMAIL").Value = 3;
                            command.Parameters.Add("@NGUOINHAN", SqlDbType.NVarChar, 50, "NGUOINHAN").Value = sEmailNhan + "(Gui từ địa chỉ:" + sEmail + ")";
                            command.Parameters.Add("@DONGGUICC", SqlDbType.NVarChar, 200, "DONGGUICC").Value = dongguiCC;
                            command.Parameters.Add("@DONGGUIBCC", SqlDbType.NVarChar, 200, "DONGGUIBCC").Value = dongguiBCC;
                            command.Parameters.Add("@TIEUDE", SqlDbType.NVarChar, 200, "TIEUDE").Value = nTieude;
                            command.Parameters.Add("@NGAYGUI", SqlDbType.DateTime, 8, "NGAYGUI").Value = nNgaygui;
                            command.Parameters.Add("@NOIDUNG", SqlDbType.NVarChar, 4000, "NOIDUNG").Value = sHtmlCode;
                            command.Parameters.Add("@TRANGTHAI", SqlDbType.Bit, 1, "TRANGTHAI").Value = 1;
                            command.Parameters.Add("@MAKS", SqlDbType.NVarChar, 50, "MAKS").Value = sIDTimMaGui;
                            command.ExecuteNonQuery();
                            mySqlTransaction.Commit();
                            cnn.Close();
                    }
                    else
                    {
                        s = @"INSERT INTO TH_EMAIL(ID_DTTC,ID_LOAIMAIL,NGUOINHAN,DONGGUICC,DONGGUIBCC,TIEUDE,NGAYGUI,HTMLCODE,TRANGTHAI,MAKS,THUMAU,NOIDUNG) 
                                          VALUES(@ID_DTTC,@ID_LOAIMAIL,@NGUOINHAN,@DONGGUICC,@DONGGUIBCC,@TIEUDE,@NGAYGUI,@HTMLCODE,@TRANGTHAI,@MAKS,@THUMAU,@NOIDUNG)";
                        SqlConnection cnn = new SqlConnection(strKetnoi);
                        cnn.Open();
                        SqlTransaction mySqlTransaction = cnn.BeginTransaction();

                        sIDTimMaGui = ftn.GetNewIdInTable("TH_EMAIL", "A_TH_EMAIL", "MAKS", _iDTTC.ToString() + ".", "", strKetnoi, 1);

                            // Insert some data
                            SqlCommand command = new SqlCommand(s, cnn, mySqlTransaction);

                            command.Parameters.Add("@ID_DTTC", SqlDbType.Int, 4, "ID_DTTC").Value = _iDTTC;
                            command.Parameters.Add("@ID_LOAIMAIL", SqlDbType.Int, 4, "ID_LOAIMAIL").Value = 3;
                            command.Parameters.Add("@NGUOINHAN", SqlDbType.NVarChar, 50, "NGUOINHAN").Value = sEmailNhan + "(Gui từ địa chỉ:" + sEmail + ")";
                            command.Parameters.Add("@DONGGUICC", SqlDbType.NVarChar, 200, "DONGGUICC").Value = dongguiCC;
                            command.Parameters.Add("@DONGGUIBCC", SqlDbType.NVarChar, 200, "DONGGUIBCC").Value = dongguiBCC;
                            command.Parameters.Add("@TIEUDE", SqlDbType.NVarChar, 200, "TIEUDE").Value = nTieude;
                            command.Parameters.Add("@NGAYGUI", SqlDbType.DateTime, 8, "NGAYGUI").Value = nNgaygui;
                            command.Parameters.Add("@HTMLCODE", SqlDbType.NVarChar).Value = sHtmlCode;
                            command.Parameters.Add("@TRANGTHAI", SqlDbType.Bit, 1, "TRANGTHAI").Value = 1;
                            command.Parameters.Add("@MAKS", SqlDbType.NVarChar, 50, "MAKS").Value = sIDTimMaGui;
                            command.Parameters.Add("@THUMAU", SqlDbType.Bit).Value = 1;
                            command.Parameters.Add("@NOIDUNG", SqlDbType.NVarChar).Value = sHtmlCode;
                            command.ExecuteNonQuery();
                            mySqlTransaction.Commit();
                            cnn.Close();
                    }


                    s = "SELECT     A_TH_EMAIL AS EMAIL FROM         dbo.TH_EMAIL WHERE MAKS=N'" + sIDTimMaGui + "'";
                    dt = ftn.DT_DataTable(s, strKetnoi);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        iEmail = ftn.ObjectToInt(dt.Rows[0]["EMAIL"]);

                    }
                    SqlConnection cnn1 = new SqlConnection(strKetnoi);
                    cnn1.Open();
                    SqlCommand cmmd;
                    SqlTransaction mySqlTransaction1 = cnn1.BeginTransaction();
                    try
                    {
                        s = "INSERT INTO TH_EMAIL_KH(J_TH_EMAIL,J_HOSOKHACHHANG) VALUES(@J_TH_EMAIL,@J_HOSOKHACHHANG)";
                        cmmd = new SqlCommand(s, cnn1, mySqlTransaction1);
                        cmmd.Parameters.Add("@J_TH_EMAIL", SqlDbType.Int, 4, "J_TH_EMAIL").Value = iEmail;
                        cmmd.Parameters.Add("@J_HOSOKHACHHANG", SqlDbType.Int, 4, "J_HOSOKHACHHANG").Value = iHosoKH;
                        cmmd.ExecuteNonQuery();

                        //add file
                        s = "INSERT INTO TH_EMAIL_FILE(PATHFILE,FILENAME,IMAGES,J_TH_EMAIL) VALUES(@PATHFILE,@FILENAME,@IMAGES,@J_TH_EMAIL)";


                        foreach (Quiksoft.EasyMail.Parse.Attachment _zalbefenAttachment in _zalbefenEmail.Attachments)
                        {

                            string savePath = System.Windows.Forms.Application.StartupPath + "\\ATTACHMENTS\\" +  System.IO.Path.GetFileName(_zalbefenAttachment.Filename);
                            _zalbefenAttachment.Save(savePath, true);
                              System.Windows.Forms.OpenFileDialog m_Dialog = new System.Windows.Forms.OpenFileDialog();

                        m_Dialog.FileName = savePath;
                        System.IO.Stream fs = m_Dialog.OpenFile();
                         int len = Convert.ToInt32(fs.Length);
                         byte[] alldata = new byte[len];
                        fs.Read(alldata, 0, len);
                                                            
                                cmmd = new SqlCommand(s, cnn1, mySqlTransaction1);
                                cmmd.Parameters.Add("@PATHFILE", SqlDbType.NVarChar, 200, "PATHFILE").Value = savePath;
                                cmmd.Parameters.Add("@FILENAME", SqlDbType.NVarChar, 200, "FILENAME").Value = _zalbefenAttachment.Filename;
                                cmmd.Parameters.Add("@IMAGES", SqlDbType.Image).Value = alldata;
                                cmmd.Parameters.Add("@J_TH_EMAIL", SqlDbType.Int, 4, "J_TH_EMAIL").Value = iEmail;
                                cmmd.ExecuteNonQuery();
                                fs.Close();
                           
                        }
                        mySqlTransaction1.Commit();

                    }
                    catch (Exception)
                    {
                        mySqlTransaction1.Rollback();
                        cmmd = new SqlCommand("DELETE FROM TH_EMAIL WHERE A_TH_EMAIL=@A_TH_EMAIL", cnn1);
                        cmmd.Parameters.Add("@A_TH_EMAIL", SqlDbType.Int, 4, "A_TH_EMAIL").Value = iEmail;
                        cmmd.ExecuteNonQuery();
                        cnn1.Close();
                        throw;
                    }
                    cnn1.Close();
                }

            }
        }
        /// <summary>
        /// Runs one receive pass for each account with TUDONGNHANEMAIL=1, using its POP server,
        /// port, user and password. The timer is off during the pass, so a tick that fires
        /// meanwhile, for example through DoEvents in SendMail, cannot start a second pass. A
        /// failure on one account is discarded so the other accounts are still read.
        /// </summary>
        private void TimeRead_Tick(object sender, EventArgs e)
        {
            TimeRead.Enabled = false;
            string popserver = "";
            string username = "";
            string password = "";
            int port = 0;
            bool bSSL = false;
                  string s = "SELECT * FROM PQ_NGUOIDUNG_EMAIL WHERE TUDONGNHANEMAIL=1 ";
                  DataTable dt = ftn.DT_DataTable(s, strKetnoi);
                  if (dt != null && dt.Rows.Count > 0)
                  {
                      
               for (int i = 0; i < dt.Rows.Count;i++)
               {
                   popserver = ftn.ObjectToString(dt.Rows[i]["POPSERVER"]);
                   port = ftn.ObjectToInt(dt.Rows[i]["POPPORT"]);
                   username = ftn.ObjectToString(dt.Rows[i]["USEREMAIL"]);
                   password = ftn.ObjectToString(dt.Rows[i]["PASSWORD"]);
                   // The password is decrypted only when CheckLength accepts it.
                   if(ftn.CheckLength(password))
                   password = ftn.Decrypt(password, "Vpar");
                   bSSL = ftn.ObjectToBool(dt.Rows[i]["SSL"],true);
                   int iDTTC = ftn.ObjectToInt(dt.Rows[i]["ID_DTTC"]);
               try
               {
                   FuncReadEmail(popserver, port, username, password, bSSL, iDTTC);
               }
               catch (Exception)
               {
               }
               }}

            TimeRead.Enabled = true;
        
        }
        #endregion

        /// <summary>
        /// Disposes the designer container, which holds the tray icon, its menu and the three
        /// timers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the tray icon, its three-item context menu and the three timers. tSend ticks
        /// every second and TimeRead every 10 seconds; Load sets chTime's interval from NUMBERTIME.
        /// The form starts minimized and out of the taskbar.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.vpar = new System.Windows.Forms.NotifyIcon(this.components);
            this.mnEmail = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnConnect = new System.Windows.Forms.ToolStripMenuItem();
            this.mnCauhinh = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuThoat = new System.Windows.Forms.ToolStripMenuItem();
            this.tSend = new System.Windows.Forms.Timer(this.components);
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.chTime = new System.Windows.Forms.Timer(this.components);
            this.TimeRead = new System.Windows.Forms.Timer(this.components);
            this.mnEmail.SuspendLayout();
            this.SuspendLayout();
            // 
            // vpar
            // 
            this.vpar.ContextMenuStrip = this.mnEmail;
            this.vpar.Icon = ((System.Drawing.Icon)(resources.GetObject("vpar.Icon")));
            this.vpar.Text = "Chương trình gửi Email";
            this.vpar.Visible = true;
            this.vpar.MouseMove += new System.Windows.Forms.MouseEventHandler(this.vpar_MouseMove);
            // 
            // mnEmail
            // 
            this.mnEmail.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnConnect,
            this.mnCauhinh,
            this.mnuThoat});
            this.mnEmail.Name = "mnEmail";
            this.mnEmail.Size = new System.Drawing.Size(150, 70);
            // 
            // mnConnect
            // 
            this.mnConnect.Name = "mnConnect";
            this.mnConnect.Size = new System.Drawing.Size(149, 22);
            this.mnConnect.Text = "Connect Server";
            this.mnConnect.Click += new System.EventHandler(this.mnConnect_Click);
            // 
            // mnCauhinh
            // 
            this.mnCauhinh.Name = "mnCauhinh";
            this.mnCauhinh.Size = new System.Drawing.Size(149, 22);
            this.mnCauhinh.Text = "Cấu hình Email";
            // 
            // mnuThoat
            // 
            this.mnuThoat.Name = "mnuThoat";
            this.mnuThoat.Size = new System.Drawing.Size(149, 22);
            this.mnuThoat.Text = "Thoát";
            this.mnuThoat.Click += new System.EventHandler(this.mnuThoat_Click);
            // 
            // tSend
            // 
            this.tSend.Enabled = true;
            this.tSend.Interval = 1000;
            this.tSend.Tick += new System.EventHandler(this.tSend_Tick);
            // 
            // chTime
            // 
            this.chTime.Enabled = true;
            this.chTime.Tick += new System.EventHandler(this.chTime_Tick);
            // 
            // TimeRead
            // 
            this.TimeRead.Enabled = true;
            this.TimeRead.Interval = 10000;
            this.TimeRead.Tick += new System.EventHandler(this.TimeRead_Tick);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(850, 487);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Send Email";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmMain_FormClosed);
            this.Resize += new System.EventHandler(this.frmMain_Resize);
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.mnEmail.ResumeLayout(false);
            this.ResumeLayout(false);

        }
 
    }

}
