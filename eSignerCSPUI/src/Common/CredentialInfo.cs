/*
 * Response of the credentials/info call. GetCertificate uses cert for the certificate list and
 * expiry, and key for the signing algorithm.
 */
using Newtonsoft.Json;

namespace eSignerCSP.UI.Common
{
    /// <summary>
    /// credential info
    /// </summary>
    public class CredentialInfo
    {
        public string description { get; set; }

        public string lang { get; set; }
        public string authMode { get; set; }
        public string SCAL { get; set; }
        public bool multisign { get; set; }
        public KeyInfo key { get; set; } 
        public CertInfo cert { get; set; }
    }
}
