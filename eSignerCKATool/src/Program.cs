/*
 * Runs one command per invocation: save an automated-mode account, load that account's
 * certificates into a Windows certificate store, or unload them. CommandLineInfo parses the
 * arguments, and Main dispatches on its command and store type. Config must run before Load.
 * Config writes the master key, the encrypted account and the app data entry that points at the
 * key, and Load reads all three back. The process exits with 0 on success and 1 on failure.
 */
using eSignerCKATool.Tool;
using eSignerCSP.API.Common;
using eSignerCSP.API.Utils;
using eSignerCSP.UI.Utils;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace eSignerCKATool
{
    public class Program
    {
        public static int Main(string[] args)
        {
            var commandLine = new CommandLineInfo();
            // If parsing fails, the process exits with 1 before any store or file is touched.
            if (!commandLine.Build(args)) return 1;

            // Only storeType 1 selects the machine store; any other value uses the current user's
            // store.
            var storeLocation = commandLine.storeType == 1 ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            switch (commandLine.command)
            {
                case (int)CommandLineEnum.config:
                    return Config(commandLine);
                case (int)CommandLineEnum.loadCert:
                    return Load(storeLocation);
                // Every command other than config and loadCert unloads the certificates from the
                // chosen store.
                default:
                    CertUtils.UnloadCertificates(storeLocation);
                    return 0;
            }
        }

        /// <summary>
        /// Writes a new master key, saves the account under it and makes the automated mode the
        /// one in use.
        /// </summary>
        private static int Config(CommandLineInfo commandLine)
        {
            var appInfo = AppUtils.GetAppInfo();
            if (appInfo == null)
            {
                Console.WriteLine("Can not read " + CSCConstant.APP_DATA_FILE);
                return 1;
            }

            // The object that gets saved is accountInfo2, so the TOTP secret parsed into
            // accountInfo is copied over first.
            commandLine.accountInfo2.TOTPSecret = commandLine.accountInfo.TOTPSecret;
            // Each run writes a fresh key and encrypts the account file under it, so after a
            // successful run an earlier key file no longer opens the account. If key creation
            // fails, saving is not attempted.
            if (!AccountUtils.CreateMasterKey(commandLine.masterKeyFile) || !AccountUtils.SaveAccount(commandLine.accountInfo2, commandLine.masterKeyFile))
            {
                Console.WriteLine("Can not save the account with the master key file " + commandLine.masterKeyFile);
                return 1;
            }

            // The full path is stored so that Load finds the key from any working directory.
            appInfo.master_key = Path.GetFullPath(commandLine.masterKeyFile);
            appInfo.cred_mode = CRED_MODE.automated;
            appInfo.run_firstime = false;
            appInfo.api_mode = commandLine.apiMode;
            AppUtils.UpdateAppInfo(appInfo);
            Console.WriteLine("The account is saved. Master key file: " + appInfo.master_key);
            return 0;
        }

        private static int Load(StoreLocation storeLocation)
        {
            var appInfo = AppUtils.GetAppInfo();
            // account is null when the app data is unreadable or the key does not decrypt the
            // saved account.
            var account = appInfo != null ? AccountUtils.LoadAccount(appInfo.master_key) : null;
            if (account == null)
            {
                Console.WriteLine("No saved account. Run config first.");
                return 1;
            }

            string message;
            var certs = CertUtil.LoadCertificates(account.UserName, account.Password, storeLocation, out message);
            if (certs == null)
            {
                Console.WriteLine("Loading failed. " + message);
                return 1;
            }
            foreach (var cert in certs)
            {
                Console.WriteLine("Loaded " + cert.subjectCN + "\t" + cert.serialNumber);
            }
            return 0;
        }
    }
}
