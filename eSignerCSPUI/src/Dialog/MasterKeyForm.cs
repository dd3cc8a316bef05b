using eSignerCSP.API.Utils;
using System.IO;
using System.Windows.Forms;

namespace eSignerCSP.UI.Dialog
{
    /// <summary>
    /// Asks for the master key file. Where none exists yet, OK writes a new random key there; the
    /// path is saved as master_key.
    /// </summary>
    public class MasterKeyForm : BaseDialog
    {
        private readonly TextBox txtPath;

        public bool userClickOk { get; private set; }

        public bool isChooseFileSuccess { get; private set; }

        public MasterKeyForm() : base("Master key")
        {
            txtPath = AddField("Master key file", new TextBox(), 170);
            var browse = new Button { Text = "Browse...", Left = 300, Top = txtPath.Top - 1 };
            browse.Click += (s, e) =>
            {
                using (var dialog = new SaveFileDialog { OverwritePrompt = false, FileName = "masterkey.key" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK) txtPath.Text = dialog.FileName;
                }
            };
            Controls.Add(browse);
            AddButtons();
        }

        protected override bool OnOk()
        {
            var path = txtPath.Text.Trim();
            if (path.Length == 0)
            {
                MessageBox.Show(this, "Choose where the master key file is.", Text);
                return false;
            }

            userClickOk = true;
            isChooseFileSuccess = File.Exists(path) || AccountUtils.CreateMasterKey(path);
            if (isChooseFileSuccess)
            {
                var appInfo = AppUtils.GetAppInfo();
                appInfo.master_key = Path.GetFullPath(path);
                AppUtils.UpdateAppInfo(appInfo);
            }
            return true;
        }
    }
}
