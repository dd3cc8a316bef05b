using System;
using System.IO;
using eSignerCSP.UI.Utils;

namespace eSignerCSP.API.Common
{
    /// <summary>
    /// Files under the application folder, AppData/eSignerCKA. They are worked out on each use, so
    /// they follow the current ApplicationData folder.
    /// </summary>
    public class CSCConstant
    {
        public static string APP_FOLDER => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eSignerCKA");

        public static string APP_DATA_FILE => Path.Combine(APP_FOLDER, CSCClient.APP_CONFIG);

        public static string CERTIFICATE_FOLDER => Path.Combine(APP_FOLDER, "USER_CERT");

        /// <summary>
        /// The account of the automated mode, encrypted under the master key.
        /// </summary>
        public static string ACCOUNT_FILE => Path.Combine(APP_FOLDER, "account.data");

        public static string TOKEN_CACHE_FILE => Path.Combine(APP_FOLDER, "token.cache");
    }
}
