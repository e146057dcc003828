/*
 * The constructor fills the fields from an existing settings file and decrypts the password with
 * the fixed key "Vpar". btnOK_Click encrypts with that same key, so the two must stay equal.
 * btnOK_Click writes the file only after a test connection opens. Any error in either place is
 * shown in a message box and the dialog stays open. Cancel closes the dialog with
 * DialogResult.Cancel.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using VparLib;

namespace VparFromD
{
    /// <summary>
    /// The connection dialog. OK tries a connection with the values given and, when it opens,
    /// writes the settings file in the line order that SENDEMAIL reads: server, database, user,
    /// encrypted password, connection kind, an unused line, iMau, two unused lines, SQL Express flag.
    /// </summary>
    public class frmLogin : System.Windows.Forms.Form
    {
        VparFunction ftn = new VparFunction();
        string strSQLFile;
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.TextBox txtDatabase;
        private System.Windows.Forms.TextBox txtUser;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.CheckBox chkSqlLogin;
        private System.Windows.Forms.CheckBox chkSqlExpress;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        public frmLogin(string _sysSQLFileName)
        {
            InitializeComponent();
            strSQLFile = _sysSQLFileName;
            try
            {
                if (File.Exists(strSQLFile))
                {
                    string[] lines = File.ReadAllLines(strSQLFile);
                    Array.Resize(ref lines, 10);
                    txtServer.Text = lines[0];
                    txtDatabase.Text = lines[1];
                    txtUser.Text = lines[2];
                    // If decryption throws, the catch shows the message and both checkboxes keep
                    // their designer values, with SQL login checked.
                    if (ftn.CheckLength(lines[3])) txtPassword.Text = ftn.Decrypt(lines[3], "Vpar");
                    chkSqlLogin.Checked = lines[4] == "1";
                    chkSqlExpress.Checked = ftn.ObjectToBool(lines[9]);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder();
                // Example: "PC01" becomes "PC01\SQLEXPRESS"; the file keeps "PC01" and stores the
                // flag separately.
                cs.DataSource = txtServer.Text + (chkSqlExpress.Checked ? "\\SQLEXPRESS" : "");
                cs.InitialCatalog = txtDatabase.Text;
                cs.UserID = txtUser.Text;
                cs.Password = txtPassword.Text;
                cs.IntegratedSecurity = !chkSqlLogin.Checked;
                // The connection is opened and closed only as a test; if it throws, the file is
                // not written, so bad values never replace saved ones.
                using (SqlConnection cnn = new SqlConnection(cs.ConnectionString))
                    cnn.Open();
                File.WriteAllLines(strSQLFile, new string[] {
                    txtServer.Text, txtDatabase.Text, txtUser.Text,
                    txtPassword.Text.Length > 0 ? ftn.Encrypt(txtPassword.Text, "Vpar") : "",
                    chkSqlLogin.Checked ? "1" : "0", "", "0", "", "", chkSqlExpress.Checked ? "1" : "0" });
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void InitializeComponent()
        {
            this.txtServer = new System.Windows.Forms.TextBox();
            this.txtDatabase = new System.Windows.Forms.TextBox();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.chkSqlLogin = new System.Windows.Forms.CheckBox();
            this.chkSqlExpress = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            string[] labels = { "Máy chủ", "Cơ sở dữ liệu", "Tài khoản", "Mật khẩu" };
            TextBox[] boxes = { this.txtServer, this.txtDatabase, this.txtUser, this.txtPassword };
            for (int i = 0; i < boxes.Length; i++)
            {
                this.Controls.Add(new System.Windows.Forms.Label { Text = labels[i], Location = new System.Drawing.Point(12, 15 + i * 28), Size = new System.Drawing.Size(100, 20) });
                boxes[i].Location = new System.Drawing.Point(118, 12 + i * 28);
                boxes[i].Size = new System.Drawing.Size(200, 20);
                this.Controls.Add(boxes[i]);
            }
            this.txtServer.Name = "txtServer";
            this.txtDatabase.Name = "txtDatabase";
            this.txtUser.Name = "txtUser";
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            // 
            // chkSqlLogin
            // 
            this.chkSqlLogin.Location = new System.Drawing.Point(118, 124);
            this.chkSqlLogin.Name = "chkSqlLogin";
            this.chkSqlLogin.Size = new System.Drawing.Size(200, 20);
            this.chkSqlLogin.Text = "Đăng nhập SQL Server";
            this.chkSqlLogin.Checked = true;
            // 
            // chkSqlExpress
            // 
            this.chkSqlExpress.Location = new System.Drawing.Point(118, 148);
            this.chkSqlExpress.Name = "chkSqlExpress";
            this.chkSqlExpress.Size = new System.Drawing.Size(200, 20);
            this.chkSqlExpress.Text = "SQL Express";
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(118, 178);
            this.btnOK.Name = "btnOK";
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(243, 178);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Text = "Cancel";
            // 
            // frmLogin
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(334, 215);
            this.Controls.Add(this.chkSqlLogin);
            this.Controls.Add(this.chkSqlExpress);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "frmLogin";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connect Server";
            this.ResumeLayout(false);
        }
    }
}
