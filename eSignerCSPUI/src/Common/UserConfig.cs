using System.Security.Cryptography.X509Certificates;

namespace eSignerCSP.UI.Common
{
    /// <summary>
    /// user config
    /// </summary>
    public class UserConfig : UserInfo
    {
        /// <summary>
        /// EVCS, DS, DS_ESEAL
        /// </summary>
        public string CertType { get; set; }

        /// <summary>
        /// Not set by GetUserConfig.
        /// </summary>
        public string TOTPSecret { get; set; }

        public UserCredCert CredentialCert { get; set; }

        /// <summary>
        /// Not set by GetUserConfig; the chain lives on CertView.
        /// </summary>
        public X509Certificate2 UserCert { get; set; }
    }
}
