/*
 * Identifies the credential that GetUserConfig chose, with its upper-case certificate serial and
 * algorithm.
 */
namespace eSignerCSP.UI.Common
{
    /// <summary>
    /// user certificate
    /// </summary>
    public class UserCredCert
    {
        public string CredentialID { get; set; }

        public string CertSerialNumber { get; set; }

        public string SignAlgo { get; set; }
    }
}
