/*
 * Runs frmMain from SENDEMAIL inside the test process, against a fresh database, loopback SMTP and
 * POP3 servers, and the settings file LOGINSQL.ZALBEFEN written beside the executable. xunit
 * builds a new instance for each test, so the constructor and Dispose give every test its own
 * server, settings and ATTACHMENTS folder. Start shows the form and pumps pending messages, and
 * Dialogs records and closes any modal box. The tests then call private timer handlers directly
 * through Repo instead of waiting for the timers. Results are checked by reading rows back through
 * the SqlStandIn helpers and by looking at what the mail listeners captured.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SENDEMAIL;
using Xunit;

namespace Tests
{
    /// <summary>SENDEMAIL as its Program.Main runs it: the settings file beside the exe, then frmMain shown.</summary>
    public class SendEmailTests : IDisposable
    {
        /// <summary>
        /// Application.StartupPath may end in a backslash; trimming it keeps the appended "/..."
        /// paths free of a doubled separator.
        /// </summary>
        static readonly string StartupDir = Application.StartupPath.TrimEnd('\\');
        static readonly string SettingsFile = StartupDir + "/LOGINSQL.ZALBEFEN";
        /// <summary>
        /// A new server and database for each test instance.
        /// </summary>
        readonly SqlStandIn sql = new SqlStandIn();

        public SendEmailTests()
        {
            // Received attachments are written under ATTACHMENTS, so the folder has to exist
            // before frmMain starts.
            Directory.CreateDirectory(StartupDir + "/ATTACHMENTS");
            sql.WriteSettings(SettingsFile);
        }

        public void Dispose()
        {
            // Kills the server before the shared files go, removes HopDong too when something
            // created it, and turns the licence switch off again so the next test starts locked.
            sql.Dispose();
            File.Delete(SettingsFile);
            foreach (string dir in new[] { "ATTACHMENTS", "HopDong" })
                if (Directory.Exists(StartupDir + "/" + dir)) Directory.Delete(StartupDir + "/" + dir, true);
            Stubs.StubLicence.Unlocked = false;
        }

        /// <summary>
        /// Show starts the form's start-up work; DoEvents then handles the messages still queued,
        /// so that work is finished when Start returns.
        /// </summary>
        static frmMain Start()
        {
            frmMain form = new frmMain();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Reads a private WinForms Timer field by name and reports whether it is running.
        /// </summary>
        static bool Timer(frmMain form, string name) { return Repo.Get<Timer>(form, name).Enabled; }

        /// <summary>
        /// The flag column of HT_HETHONG; the tests expect 1 while a started frmMain holds it and 0
        /// once that form has closed.
        /// </summary>
        int Flag() { return Convert.ToInt32(sql.Value("SELECT DANGDUNGEMAIL FROM HT_HETHONG")); }

        /// <summary>
        /// Adds company 1, a signature for it and one mail account. The password is encrypted with
        /// VparFunction as frmMain expects, the ports are stored as text, and receive fills
        /// TUDONGNHANEMAIL, which the receiving tests set to 1.
        /// </summary>
        void AddAccount(int smtpPort, string user = "sender@example.test", string password = "smtp-pw", int receive = 0, int popPort = 0)
        {
            sql.Exec("INSERT INTO DM_DTTC(ID_DTTC,TENDTTC) VALUES(1,@p0)", "Công ty Vpar");
            sql.Exec("INSERT INTO PQ_NGUOIDUNG(ID_DTTC,HTMLCHUKY) VALUES(1,@p0)", "Trân trọng\r\nVpar");
            sql.Exec("INSERT INTO PQ_NGUOIDUNG_EMAIL(ID_DTTC,EMAIL,USEREMAIL,PASSWORD,SMTPSERVER,SMTPPORT,POPSERVER,POPPORT,SSL,POPIMAP,TUDONGNHANEMAIL) " +
                     "VALUES(1,'sender@example.test',@p0,@p1,'127.0.0.1',@p2,'127.0.0.1',@p3,0,0,@p4)",
                     user, sql.Ftn.Encrypt(password, "Vpar"), smtpPort.ToString(), popPort.ToString(), receive);
        }

        int Queue(string recipients, string subject, string text, int directed = 0, int template = 0, string html = "")
        {
            sql.Exec("INSERT INTO TH_EMAIL(ID_DTTC,TAIKHOANGUI,EMAILCHUAGUI,DONGGUICC,DONGGUIBCC,TIEUDE,NOIDUNG,HTMLCODE,THUMAU,GUIDICHDANH,TRANGTHAI) " +
                     "VALUES(1,1,@p0,@p1,REPLACE(@p1,'cc@','bcc@'),@p2,@p3,@p4,@p5,@p6,0)", recipients, directed == 1 ? "" : "cc@example.test", subject, text, html, template, directed);
            // The new row's id, read back as the largest id in the table.
            return Convert.ToInt32(sql.Value("SELECT MAX(A_TH_EMAIL) FROM TH_EMAIL"));
        }

        [Fact]
        public void StartClaimsTheFlagReadsTheQuotaAndStartsTheTimers()
        {
            // NUMBERTIME counts minutes: 3 gives chTime an interval of 3 × 60000 = 180000 ms.
            // NUMBEREMAIL 7 becomes the per-window quota iNumberEmail.
            sql.Exec("UPDATE HT_HETHONG SET NUMBEREMAIL=7, NUMBERTIME=3");
            AddAccount(25);
            using (Dialogs dialogs = new Dialogs())
            {
                frmMain form = Start();
                Assert.Empty(dialogs.Texts);
                // Showing the form claims the flag and starts all three timers, without any
                // dialog.
                Assert.Equal(1, Flag());
                Assert.True(Timer(form, "tSend") && Timer(form, "TimeRead") && Timer(form, "chTime"));
                Assert.Equal(3 * 60000, Repo.Get<Timer>(form, "chTime").Interval);
                Assert.Equal(7, Repo.Get<int>(form, "iNumberEmail"));
                // The single account loaded into dsAcountSend carries the address that AddAccount
                // stored.
                Assert.Equal("sender@example.test", Repo.Get<aCountEmail[]>(form, "dsAcountSend").Single().sAcount);
                form.Close();
            }
            // Closing the form releases the flag.
            Assert.Equal(0, Flag());
        }

        [Fact]
        public void QuotaDefaultsTo100Per10MinutesWithoutASystemRow()
        {
            // With no HT_HETHONG row, frmMain falls back to 100 mails per 10-minute window.
            sql.Exec("DELETE FROM HT_HETHONG");
            using (new Dialogs())
            {
                frmMain form = Start();
                Assert.Equal(100, Repo.Get<int>(form, "iNumberEmail"));
                Assert.Equal(10 * 60000, Repo.Get<Timer>(form, "chTime").Interval);
                form.Close();
            }
        }

        [Fact]
        public void SecondInstanceIsRefusedRunsNoTimersAndLeavesTheFlag()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                frmMain first = Start();
                // The second form finds the flag already set, shows its message and starts no
                // timer.
                frmMain second = Start();
                Assert.True(dialogs.Showed("Đang có dịch vụ dùng Email"));
                Assert.False(Timer(second, "tSend") || Timer(second, "TimeRead") || Timer(second, "chTime"));
                // Exiting the second form leaves the flag at 1, since that form never claimed it;
                // only exiting the first form clears the flag and hides that form.
                Repo.Call(second, "mnuThoat_Click", second, EventArgs.Empty);
                Assert.Equal(1, Flag());
                Assert.True(Timer(first, "tSend"));
                Repo.Call(first, "mnuThoat_Click", first, EventArgs.Empty);
                Assert.Equal(0, Flag());
                Assert.False(first.Visible);
            }
        }

        [Fact]
        public void UnreachableServerOrBadSettingsShowTheErrorAndStopTheTimers()
        {
            // Two failing settings: a free port where nothing listens, and a short file whose
            // password line is not valid base64. The second is written by hand because
            // WriteSettings always encrypts a real password.
            foreach (string settings in new[] { "127.0.0.1," + Repo.FreePort(), null })
            {
                if (settings == null) File.WriteAllText(SettingsFile, "127.0.0.1," + sql.Port + "\nVPAR\nsa\nnot-base64!\n1\n");
                else sql.WriteSettings(SettingsFile, settings);
                using (Dialogs dialogs = new Dialogs())
                {
                    frmMain form = Start();
                    // Each case must show some error dialog and leave every timer stopped.
                    Assert.NotEmpty(dialogs.Texts);
                    Assert.False(Timer(form, "tSend") || Timer(form, "TimeRead") || Timer(form, "chTime"));
                    form.Close();
                }
            }
            // No form ever claimed the flag, so it stays 0.
            Assert.Equal(0, Flag());
        }

        [Fact]
        public void SqlExpressFlagConnectsThroughTheBrowserToTheNamedInstance()
        {
            // This server answers browser queries on port 1434. The settings name only the host,
            // and the express line makes frmMain target the named instance SQLEXPRESS, as the
            // connection string check shows.
            using (SqlStandIn express = new SqlStandIn(1434))
            using (Dialogs dialogs = new Dialogs())
            {
                express.WriteSettings(SettingsFile, "127.0.0.1", express: true);
                frmMain form = Start();
                Assert.Contains("data source=127.0.0.1\\SQLEXPRESS;", Repo.Get<string>(form, "strKetnoi"));
                Assert.Empty(dialogs.Texts);
                // The flag is claimed on this second server, not on the test's own.
                Assert.Equal(1, Convert.ToInt32(express.Value("SELECT DANGDUNGEMAIL FROM HT_HETHONG")));
                form.Close();
            }
        }

        [Fact]
        public void SettingsFileCanBeRewrittenRightAfterItWasRead()
        {
            using (new Dialogs())
            {
                frmMain form = new frmMain();
                // CreateSQLConnect is called without showing the form; it builds the connection
                // string from the file, with the password decrypted back to "secret".
                string connection = (string)Repo.Call(form, "CreateSQLConnect", SettingsFile);
                Assert.Equal("Persist Security Info = True;data source=127.0.0.1," + sql.Port + ";initial catalog=VPAR;user id=sa;password=secret;", connection);
                // Rewriting the file straight away succeeds only if reading it left no handle
                // open.
                sql.WriteSettings(SettingsFile, "other-server");
                Assert.StartsWith("other-server", File.ReadAllText(SettingsFile));
                form.Dispose();
            }
        }

        [Fact]
        public void ConnectServerWritesTheSettingsThatStartReadsBack()
        {
            // The saved settings hold a wrong password, so Start cannot connect and leaves tSend
            // off.
            sql.WriteSettings(SettingsFile, password: "wrong");
            string before = File.ReadAllText(SettingsFile);
            string[] passwords = { "wrong", "secret" };
            int tries = 0;
            bool writtenAfterWrongPassword = false;
            // Answers only frmLogin, and only twice; later login dialogs and all other forms get
            // false and are closed by Dialogs.
            Func<Form, bool> login = f =>
            {
                if (!(f is VparFromD.frmLogin) || tries == passwords.Length) return false;
                // Each login dialog should show the saved server; any other value counts against
                // the test.
                writtenAfterWrongPassword |= Dialogs.Find(f, c => c.Name == "txtServer").Text != "127.0.0.1," + sql.Port;
                // The first dialog gets the wrong password, the second the right one.
                Dialogs.Find(f, c => c.Name == "txtPassword").Text = passwords[tries++];
                Button ok = (Button)Dialogs.Find(f, c => c.Name == "btnOK");
                // The click is posted rather than made here, so it runs after this timer tick
                // returns, as Dialogs requires.
                f.BeginInvoke(new Action(ok.PerformClick));
                // Right after the first try, the file must still match what was written before.
                writtenAfterWrongPassword |= tries == 1 && File.ReadAllText(SettingsFile) != before;
                return true;
            };
            using (Dialogs dialogs = new Dialogs(login))
            {
                frmMain form = Start();
                Assert.False(Timer(form, "tSend"));
                // mnConnect_Click opens the login dialog; the first attempt shows the server's
                // login error and the second its success message.
                Repo.Call(form, "mnConnect_Click", form, EventArgs.Empty);
                Assert.True(dialogs.Showed("Login failed for user 'sa'."));
                Assert.True(dialogs.Showed("Kết nối thành công"));
                Assert.Equal(2, tries);
                Assert.False(writtenAfterWrongPassword);
                form.Close();
            }
            // A second start reads the settings saved by the successful connect, needs no dialog
            // and claims the flag.
            using (Dialogs dialogs = new Dialogs())
            {
                frmMain form = Start();
                Assert.Empty(dialogs.Texts);
                Assert.Equal(1, Flag());
                form.Close();
            }
        }

        [Fact]
        public void TrayTextTellsWhetherMailIsQueued()
        {
            using (new Dialogs())
            {
                frmMain form = Start();
                // Moving the mouse over the tray icon refreshes its text from the queue, and the
                // text changes once a row is queued.
                NotifyIcon icon = Repo.Get<NotifyIcon>(form, "vpar");
                Repo.Call(form, "vpar_MouseMove", icon, new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0));
                Assert.Equal("Không có yêu cầu mới gửi Email", icon.Text);
                Queue("a@example.test", "s", "t");
                Repo.Call(form, "vpar_MouseMove", icon, new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0));
                Assert.Equal("Đang gửi Email", icon.Text);
                form.Close();
            }
        }

        [Fact]
        public void SendsTheQueueCommaListAndDirected()
        {
            using (SmtpListener smtp = new SmtpListener())
            using (Dialogs dialogs = new Dialogs())
            {
                AddAccount(smtp.Port);
                // A queued row with two comma-separated addresses and one attachment; each address
                // gets its own mail carrying the CC and BCC lines.
                int list = Queue("a@example.test,b@example.test", "Báo giá", "Dòng 1\r\nDòng 2");
                sql.Exec("INSERT INTO TH_EMAIL_FILE(J_TH_EMAIL,FILENAME,IMAGES) VALUES(@p0,'hopdong.pdf',@p1)", list, Encoding.ASCII.GetBytes("PDF-DATA"));
                // A directed template whose subject and HTML contain _#KH, linked to one customer
                // and one partner. Each gets its own mail with _#KH replaced by that recipient's
                // name, so "Chào _#KH" to the customer becomes "Chào Khách A".
                int directed = Queue("", "Chào _#KH", "", 1, 1, "<html><body><p>Kính gửi _#KH</p></body></html>");
                sql.Exec("INSERT INTO TH_HOSOKHACHHANG(TENKHACHHANG,EMAIL) VALUES('Khách A','kh@example.test')");
                sql.Exec("INSERT INTO TH_EMAIL_KH(J_TH_EMAIL,J_HOSOKHACHHANG) VALUES(@p0,1)", directed);
                sql.Exec("INSERT INTO TH_HOSODTDTC(J_HOSOKHACHHANG,TENDTDTC,EMAIL) VALUES(1,'Đối tác B','dt@example.test')");
                sql.Exec("INSERT INTO TH_EMAIL_DTDTC(J_TH_EMAIL,J_HOSODTDTC) VALUES(@p0,1)", directed);
                // Nothing is sent while the licence switch is off.
                Stubs.StubLicence.Unlocked = true;
                frmMain form = Start();
                Repo.Call(form, "tSend_Tick", form, EventArgs.Empty);

                // Four mails: a, b, the customer and the partner.
                Assert.Equal(4, smtp.Mails.Count);
                // AUTH PLAIN carried the account's user and its decrypted password.
                Assert.Equal("sender@example.test smtp-pw", smtp.Login);
                MimeKit.MimeMessage first = smtp.Mails[0];
                Assert.Equal("\"Công ty Vpar\" <sender@example.test>", first.From.ToString());
                Assert.Equal(new[] { "a@example.test", "cc@example.test", "bcc@example.test" }, smtp.Recipients[0]);
                Assert.Equal("Báo giá", first.Subject);
                // The plain text lines are joined with <br> and followed by the signature, also
                // joined with <br>, inside H5.
                Assert.Contains("Dòng 1<br>Dòng 2<H5>Trân trọng<br>Vpar</H5>", first.HtmlBody);
                MimeKit.MimePart file = first.Attachments.OfType<MimeKit.MimePart>().Single();
                Assert.Equal("hopdong.pdf", file.FileName);
                Assert.Equal(new[] { "b@example.test", "cc@example.test", "bcc@example.test" }, smtp.Recipients[1]);
                Assert.Equal("Chào Khách A", smtp.Mails[2].Subject);
                Assert.Equal("<html><body><p>Kính gửi Khách A</p></body></html>", smtp.Mails[2].HtmlBody.Trim());
                // The directed mail to the partner goes to that address alone, without CC or BCC.
                Assert.Equal(new[] { "dt@example.test" }, smtp.Recipients[3]);
                Assert.Equal("Chào Đối tác B", smtp.Mails[3].Subject);

                // After one tick the list row counts as sent, with TRANGTHAI 1 and EMAILCHUAGUI
                // emptied. The links are marked 1, but the directed row itself stays 0.
                DataRow row = sql.Rows("SELECT * FROM TH_EMAIL WHERE A_TH_EMAIL=@p0", list).Rows[0];
                Assert.Equal(1, Convert.ToInt32(row["TRANGTHAI"]));
                Assert.Equal("", row["EMAILCHUAGUI"]);
                Assert.Equal(1, Convert.ToInt32(sql.Value("SELECT MIN(TRANGTHAI) FROM TH_EMAIL_KH")));
                Assert.Equal(1, Convert.ToInt32(sql.Value("SELECT MIN(TRANGTHAI) FROM TH_EMAIL_DTDTC")));
                Assert.Equal(0, Convert.ToInt32(sql.Value("SELECT TRANGTHAI FROM TH_EMAIL WHERE A_TH_EMAIL=@p0", directed)));
                // A second tick sends nothing new and only marks the directed row 1.
                Repo.Call(form, "tSend_Tick", form, EventArgs.Empty);
                Assert.Equal(4, smtp.Mails.Count);
                Assert.Equal(1, Convert.ToInt32(sql.Value("SELECT TRANGTHAI FROM TH_EMAIL WHERE A_TH_EMAIL=@p0", directed)));
                Assert.Empty(dialogs.Texts);
                form.Close();
            }
        }

        [Fact]
        public void RecipientsWhoseSendFailedStayQueuedForTheNextPass()
        {
            using (SmtpListener smtp = new SmtpListener())
            using (Dialogs dialogs = new Dialogs())
            {
                AddAccount(smtp.Port);
                int list = Queue("a@example.test,refused@example.test,c@example.test", "s", "t");
                int directed = Queue("", "s", "t", 1);
                sql.Exec("INSERT INTO TH_HOSOKHACHHANG(TENKHACHHANG,EMAIL) VALUES('Khách','refused@example.test')");
                sql.Exec("INSERT INTO TH_EMAIL_KH(J_TH_EMAIL,J_HOSOKHACHHANG) VALUES(@p0,1)", directed);
                Stubs.StubLicence.Unlocked = true;
                frmMain form = Start();
                Repo.Call(form, "tSend_Tick", form, EventArgs.Empty);
                // Only a and c get through. The list row keeps the refused address in EMAILCHUAGUI
                // and stays 0, and so does the customer link.
                Assert.Equal(2, smtp.Mails.Count);
                DataRow row = sql.Rows("SELECT * FROM TH_EMAIL WHERE A_TH_EMAIL=@p0", list).Rows[0];
                Assert.Equal(0, Convert.ToInt32(row["TRANGTHAI"]));
                Assert.Equal("refused@example.test", row["EMAILCHUAGUI"]);
                Assert.Equal(0, Convert.ToInt32(sql.Value("SELECT TRANGTHAI FROM TH_EMAIL_KH")));

                // With refusals off, the next tick sends only the two held back, bringing the
                // total to 4, and marks both rows done.
                smtp.Refused = null;
                Repo.Call(form, "tSend_Tick", form, EventArgs.Empty);
                Assert.Equal(4, smtp.Mails.Count);
                Assert.Equal(1, Convert.ToInt32(sql.Value("SELECT TRANGTHAI FROM TH_EMAIL WHERE A_TH_EMAIL=@p0", list)));
                Assert.Equal(1, Convert.ToInt32(sql.Value("SELECT TRANGTHAI FROM TH_EMAIL_KH")));
                Assert.Empty(dialogs.Texts);
                form.Close();
            }
        }

        [Fact]
        public void QueueLargerThanTheQuotaIsSentAcrossTwoWindows()
        {
            using (SmtpListener smtp = new SmtpListener())
            using (new Dialogs())
            {
                // A quota of 2 against three addresses.
                sql.Exec("UPDATE HT_HETHONG SET NUMBEREMAIL=2");
                AddAccount(smtp.Port);
                int id = Queue("a@example.test,b@example.test,c@example.test", "s", "t");
                Stubs.StubLicence.Unlocked = true;
                frmMain form = Start();
                Repo.Call(form, "tSend_Tick", form, EventArgs.Empty);
                // The first tick sends two mails, leaves c unsent and stops tSend.
                Assert.Equal(2, smtp.Mails.Count);
                Assert.Equal("c@example.test", sql.Value("SELECT EMAILCHUAGUI FROM TH_EMAIL"));
                Assert.False(Timer(form, "tSend"));
                // chTime_Tick opens a new window and restarts tSend; the next tick sends the third
                // mail and marks the row sent.
                Repo.Call(form, "chTime_Tick", form, EventArgs.Empty);
                Assert.True(Timer(form, "tSend"));
                Repo.Call(form, "tSend_Tick", form, EventArgs.Empty);
                Assert.Equal(3, smtp.Mails.Count);
                Assert.Equal(1, Convert.ToInt32(sql.Value("SELECT TRANGTHAI FROM TH_EMAIL")));
                form.Close();
            }
        }

        [Fact]
        public void WithoutALicenceNothingIsSentOrReceived()
        {
            using (SmtpListener smtp = new SmtpListener())
            using (Pop3Listener pop = new Pop3Listener("me@example.test", "pop-pw"))
            using (new Dialogs())
            {
                // The account is set to receive and its POP mailbox holds one message, but the
                // licence switch stays off.
                AddAccount(smtp.Port, "me@example.test", "pop-pw", 1, pop.Port);
                pop.Messages.Add("From: x@example.test\r\nSubject: s\r\n\r\nbody\r\n");
                frmMain form = Start();
                // SendMail returns false, and receiving neither removes the POP message nor stores
                // a row.
                Assert.False((bool)Repo.Call(form, "SendMail", 1, "a@example.test", "", "", "", "s", "t", "", 1));
                Repo.Call(form, "TimeRead_Tick", form, EventArgs.Empty);
                Assert.Empty(smtp.Mails);
                Assert.Single(pop.Messages);
                Assert.Equal(0, Convert.ToInt32(sql.Value("SELECT COUNT(*) FROM TH_EMAIL")));
                form.Close();
            }
        }

        [Fact]
        public void MailWithoutRecipientsIsRefused()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                Stubs.StubLicence.Unlocked = true;
                frmMain form = Start();
                // With an empty recipient list, SendMail returns false and shows a message.
                Assert.False((bool)Repo.Call(form, "SendMail", 1, "", "", "", "", "s", "t", "", 1));
                Assert.True(dialogs.Showed("Bạn chưa xác định người nhận"));
                form.Close();
            }
        }

        [Fact]
        public void ReceivesStoresLinksAndDeletesMail()
        {
            using (Pop3Listener pop = new Pop3Listener("me@example.test", "pop-pw"))
            using (Dialogs dialogs = new Dialogs())
            {
                // The partner row with J_HOSOKHACHHANG 7 matches the sender address of the first
                // message.
                AddAccount(25, "me@example.test", "pop-pw", 1, pop.Port);
                sql.Exec("INSERT INTO TH_HOSODTDTC(J_HOSOKHACHHANG,TENDTDTC,EMAIL) VALUES(7,'Đối tác','partner@example.test')");
                pop.Messages.Add("From: Partner <partner@example.test>\r\nTo: me@example.test\r\nCc: boss@example.test\r\nSubject: Known\r\n" +
                    "Date: Mon, 14 Dec 2026 10:00:00 +0700\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=b\r\n\r\n" +
                    "--b\r\nContent-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n<p>Xin ch=C3=A0o</p>\r\n" +
                    "--b\r\nContent-Type: application/octet-stream; name=a.txt\r\nContent-Disposition: attachment; filename=a.txt\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                    Convert.ToBase64String(Encoding.ASCII.GetBytes("ATTACHED")) + "\r\n--b--\r\n");
                pop.Messages.Add("From: stranger@example.test\r\nTo: me@example.test\r\nSubject: Unknown html\r\nDate: Mon, 14 Dec 2026 11:00:00 +0000\r\nMIME-Version: 1.0\r\nContent-Type: text/html\r\n\r\n<b>hi</b>\r\n");
                pop.Messages.Add("From: stranger@example.test\r\nTo: me@example.test\r\nSubject: Unknown text\r\nDate: Mon, 14 Dec 2026 11:00:00 +0000\r\n\r\nplain\r\n");
                // A message from the account's own address.
                pop.Messages.Add("From: me@example.test\r\nTo: me@example.test\r\nSubject: Own\r\n\r\nmine\r\n");
                Stubs.StubLicence.Unlocked = true;
                frmMain form = Start();
                Repo.Call(form, "TimeRead_Tick", form, EventArgs.Empty);

                // All four messages are deleted from the server, but only three are stored,
                // leaving out the one from the account's own address. Rows go in from the last
                // message on the server to the first.
                Assert.Empty(pop.Messages);
                DataTable mails = sql.Rows("SELECT * FROM TH_EMAIL ORDER BY A_TH_EMAIL");
                Assert.Equal(new[] { "Unknown text", "Unknown html", "Known" }, mails.Rows.Cast<DataRow>().Select(r => r["TIEUDE"]));
                Assert.All(mails.Rows.Cast<DataRow>(), r => Assert.Equal(3, Convert.ToInt32(r["ID_LOAIMAIL"])));
                // Every stored row gets its own MAKS value.
                Assert.Equal(3, mails.Rows.Cast<DataRow>().Select(r => r["MAKS"]).Distinct().Count());
                Assert.Contains("plain", mails.Rows[0]["NOIDUNG"].ToString());
                Assert.Equal("<b>hi</b>", mails.Rows[1]["HTMLCODE"].ToString().Trim());
                DataRow known = mails.Rows[2];
                // The quoted-printable HTML part is stored decoded.
                Assert.Equal("<p>Xin chào</p>", known["HTMLCODE"].ToString().Trim());
                Assert.Equal("boss@example.test", known["DONGGUICC"]);
                // The send time is stored converted to UTC: 10:00 at +0700 becomes 03:00.
                Assert.Equal("2026-12-14 03:00:00.000", known["NGAYGUI"]);
                // Each stored mail gets a TH_EMAIL_KH link: 0 for the unknown senders, and 7, the
                // partner's J_HOSOKHACHHANG, for the known one. The known mail is also linked to
                // partner row 1 in TH_EMAIL_DTDTC.
                Assert.Equal(new[] { "0", "0", "7" }, sql.Rows("SELECT J_HOSOKHACHHANG FROM TH_EMAIL_KH ORDER BY J_TH_EMAIL").Rows.Cast<DataRow>().Select(r => r[0].ToString()));
                Assert.Equal(known["A_TH_EMAIL"], sql.Value("SELECT J_TH_EMAIL FROM TH_EMAIL_DTDTC WHERE J_HOSODTDTC=1"));
                // The attachment lands both in TH_EMAIL_FILE and as a file under ATTACHMENTS.
                DataRow file = sql.Rows("SELECT * FROM TH_EMAIL_FILE").Rows[0];
                Assert.Equal("ATTACHED", Encoding.ASCII.GetString((byte[])file["IMAGES"]));
                Assert.Equal("ATTACHED", File.ReadAllText(StartupDir + "/ATTACHMENTS/a.txt"));
                Assert.Empty(dialogs.Texts);
                form.Close();
            }
        }

        [Fact]
        public void MailWhoseAttachmentCannotBeSavedStaysOnTheServer()
        {
            using (Pop3Listener pop = new Pop3Listener("me@example.test", "pop-pw"))
            using (Dialogs dialogs = new Dialogs())
            {
                AddAccount(25, "me@example.test", "pop-pw", 1, pop.Port);
                pop.Messages.Add("From: x@example.test\r\nSubject: With file\r\nDate: Mon, 14 Dec 2026 10:00:00 +0000\r\nMIME-Version: 1.0\r\n" +
                    "Content-Type: multipart/mixed; boundary=b\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nsee file\r\n" +
                    "--b\r\nContent-Type: text/plain; name=a.txt\r\nContent-Disposition: attachment; filename=a.txt\r\n\r\nATTACHED\r\n--b--\r\n");
                pop.Messages.Add("From: x@example.test\r\nSubject: Plain\r\nDate: Mon, 14 Dec 2026 11:00:00 +0000\r\n\r\nplain\r\n");
                Stubs.StubLicence.Unlocked = true;
                frmMain form = Start();
                // Removing ATTACHMENTS after start-up makes saving the attachment fail.
                Directory.Delete(StartupDir + "/ATTACHMENTS", true);
                Repo.Call(form, "TimeRead_Tick", form, EventArgs.Empty);
                // The message with the file is neither stored nor deleted, while the plain one is
                // stored, linked and deleted.
                Assert.Single(pop.Messages);
                Assert.Equal("Plain", sql.Value("SELECT TIEUDE FROM TH_EMAIL"));
                Assert.Equal(1, Convert.ToInt32(sql.Value("SELECT COUNT(*) FROM TH_EMAIL_KH")));

                // Once the folder exists again, the next tick stores the held message with its
                // attachment and empties the mailbox.
                Directory.CreateDirectory(StartupDir + "/ATTACHMENTS");
                Repo.Call(form, "TimeRead_Tick", form, EventArgs.Empty);
                Assert.Empty(pop.Messages);
                Assert.Equal(2, Convert.ToInt32(sql.Value("SELECT COUNT(*) FROM TH_EMAIL")));
                Assert.Equal("ATTACHED", Encoding.ASCII.GetString((byte[])sql.Value("SELECT IMAGES FROM TH_EMAIL_FILE")).Trim());
                Assert.Empty(dialogs.Texts);
                form.Close();
            }
        }
    }
}
