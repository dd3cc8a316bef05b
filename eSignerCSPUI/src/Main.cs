using eSignerCSP.API.Common;
using eSignerCSP.API.Utils;
using eSignerCSP.UI.Utils;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace eSignerCSP.UI
{
    /// <summary>
    /// Lists the account's certificates. The automated mode loads them at start from the saved
    /// account, the manual mode after the user signs in.
    /// </summary>
    public class Main : Form
    {
        private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        private readonly Label lblStatus = new Label { Dock = DockStyle.Bottom };

        public Main()
        {
            Text = "eSigner CKA";
            ClientSize = new Size(720, 360);
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "subjectCN", HeaderText = "Subject" });
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "serialNumber", HeaderText = "Serial number" });
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "expiryDate", HeaderText = "Expiry date" });
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "certType", HeaderText = "Type" });
            Controls.Add(grid);
            Controls.Add(lblStatus);

            var appInfo = AppUtils.GetAppInfo();
            if (appInfo != null && appInfo.cred_mode == CRED_MODE.automated)
            {
                Shown += (s, e) =>
                {
                    var account = AccountUtils.LoadAccount(appInfo.master_key);
                    if (account != null) LoadCertificates(account.UserName, account.Password);
                    else lblStatus.Text = "The saved account can not be read with the master key.";
                };
                return;
            }

            var txtUser = new TextBox { Width = 160 };
            var txtPass = new TextBox { Width = 160, UseSystemPasswordChar = true };
            var btnLoad = new Button { Text = "Sign in and load", AutoSize = true };
            btnLoad.Click += (s, e) => LoadCertificates(txtUser.Text, txtPass.Text);
            var panel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            panel.Controls.AddRange(new Control[] { new Label { Text = "User name", AutoSize = true }, txtUser, new Label { Text = "Password", AutoSize = true }, txtPass, btnLoad });
            Controls.Add(panel);
            AcceptButton = btnLoad;
        }

        private void LoadCertificates(string userName, string password)
        {
            string message;
            Cursor = Cursors.WaitCursor;
            var certs = CertUtil.LoadCertificates(userName, password, StoreLocation.CurrentUser, out message);
            Cursor = Cursors.Default;
            grid.DataSource = certs;
            lblStatus.Text = certs != null ? certs.Count + " certificate(s) loaded." : "Loading failed. " + message;
        }
    }
}
