using eSignerCSP.API;
using eSignerCSP.API.Utils;
using eSignerCSP.UI.Utils;
using System.Collections.Generic;
using System.Windows.Forms;

namespace eSignerCSP.UI.Dialog
{
    /// <summary>
    /// Asks for the account of the automated mode. OK signs in and, on success, saves the account
    /// encrypted under the master key.
    /// </summary>
    public class CredentialsForm2 : BaseDialog
    {
        private readonly TextBox txtUser;
        private readonly TextBox txtPass;
        private readonly TextBox txtTotp;

        public bool userAccept { get; private set; }

        public CredentialsForm2() : base("eSigner account")
        {
            txtUser = AddField("User name", new TextBox());
            txtPass = AddField("Password", new TextBox { UseSystemPasswordChar = true });
            txtTotp = AddField("TOTP secret", new TextBox { UseSystemPasswordChar = true });
            AddButtons();
        }

        protected override bool OnOk()
        {
            if (txtUser.Text.Length == 0 || txtPass.Text.Length == 0 || txtTotp.Text.Length == 0)
            {
                MessageBox.Show(this, "Enter the user name, the password and the TOTP secret.", Text);
                return false;
            }

            string message, refreshToken;
            if (new CSCClient().GetAccessToken(txtUser.Text, txtPass.Text, out message, out refreshToken) == null)
            {
                MessageBox.Show(this, "Sign-in failed. " + message, Text);
                return false;
            }

            var account = new AccountInfo2 { UserName = txtUser.Text, Password = txtPass.Text, TOTPSecret = txtTotp.Text, Certificates = new List<CertificateTotpModel>() };
            userAccept = AccountUtils.SaveAccount(account, AppUtils.GetAppInfo().master_key);
            if (!userAccept) MessageBox.Show(this, "Can not save the account.", Text);
            return userAccept;
        }
    }
}
