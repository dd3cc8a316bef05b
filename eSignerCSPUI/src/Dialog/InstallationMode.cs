using eSignerCSP.API.Common;
using eSignerCSP.API.Utils;
using System.Windows.Forms;

namespace eSignerCSP.UI.Dialog
{
    /// <summary>
    /// First-run choice of the credential mode. OK saves it and ends the first run.
    /// </summary>
    public class InstallationMode : BaseDialog
    {
        private readonly RadioButton rdoAutomated;

        public bool userClickOk { get; private set; }

        public int CredentialMode { get; private set; }

        public InstallationMode() : base("Installation mode")
        {
            AddField("Mode", new RadioButton { Text = "Manual: sign in to load", Checked = true });
            rdoAutomated = AddField("", new RadioButton { Text = "Automated: saved account" });
            AddButtons();
        }

        protected override bool OnOk()
        {
            CredentialMode = (int)(rdoAutomated.Checked ? CRED_MODE.automated : CRED_MODE.manual);
            userClickOk = true;

            var appInfo = AppUtils.GetAppInfo();
            appInfo.cred_mode = (CRED_MODE)CredentialMode;
            appInfo.run_firstime = false;
            AppUtils.UpdateAppInfo(appInfo);
            return true;
        }
    }
}
