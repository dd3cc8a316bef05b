/*
 * Runs the start-up sequence. It reads the stored app info, and on a first run it shows the
 * installation-mode dialog. If that dialog yields the automated credential mode, the master-key
 * dialog runs and then the credentials dialog, and the main window opens only after both are
 * accepted. Each form gets its own Application.Run message loop, so the next one starts only after
 * the previous form closes. Cancelling at any step ends the process with exit code 0.
 */
using System;
using System.Windows.Forms;
using eSignerCSP.API.Common;
using eSignerCSP.API.Utils;
using eSignerCSP.UI.Dialog;

namespace eSignerCSP.UI
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            ApiInfo appInfo = AppUtils.GetAppInfo();
            // Missing app info is treated as "not first run", so the installation dialog is
            // skipped.
            bool isFirstTime = (appInfo != null) ? appInfo.run_firstime : false;
            int credential_mode = 0;
            if (isFirstTime)
            {
                InstallationMode installationMode = new InstallationMode();
                Application.Run(installationMode);
                if (!installationMode.userClickOk)
                {
                    Environment.Exit(0);
                }
                // credential_mode is set only on this first-run path; otherwise it keeps its
                // initial value of 0.
                credential_mode = installationMode.CredentialMode;
            }

            if (credential_mode == (int)CRED_MODE.automated)
            {
                // request input masterkey
                MasterKeyForm masterKeyForm = new MasterKeyForm();
                Application.Run(masterKeyForm);
                if (!masterKeyForm.userClickOk || !masterKeyForm.isChooseFileSuccess)
                {
                    // Re-reads the app info and rolls it back to a first-run state: run_firstime
                    // true, master_key cleared, manual mode. The next launch therefore shows the
                    // installation dialog again.
                    appInfo = AppUtils.GetAppInfo();

                    if (appInfo != null)
                    {
                        appInfo.run_firstime = true;
                        appInfo.master_key = "";
                        appInfo.cred_mode = CRED_MODE.manual;
                    }
                    AppUtils.UpdateAppInfo(appInfo);

                    Environment.Exit(0);
                }

                // input username - pass
                CredentialsForm2 credentialsForm = new CredentialsForm2();
                Application.Run(credentialsForm);
                if (!credentialsForm.userAccept)
                {
                    // Applies the same rollback as the master-key branch when the user does not
                    // accept the credentials.
                    appInfo = AppUtils.GetAppInfo();
                    if (appInfo != null)
                    {
                        appInfo.run_firstime = true;
                        appInfo.master_key = "";
                        appInfo.cred_mode = CRED_MODE.manual;
                    }
                    AppUtils.UpdateAppInfo(appInfo);

                    Environment.Exit(0);
                }
            }
            Application.Run(new Main());
        }
    }
}
