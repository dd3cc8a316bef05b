/*
 * Holds what GetCertificate extracts from one credential: the signing certificate's name, serial,
 * expiry, bytes and parsed chain, plus the key's first algorithm.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace eSignerCSP.UI.Common
{
    /// <summary>
    /// certificate view
    /// </summary>
    public class CertView
    {
        public string subjectCN { get; set; }

        public string serialNumber { get; set; }

        public string expiryDate { get; set; }
        
        public string certBase64 { get; set; }

        /// <summary>
        /// GetCertificate never sets this, so it stays EVCS.
        /// </summary>
        public string certType { get; set; } = "EVCS";

        public string signAlgo { get; set; }

        public List<X509Certificate2> certChain { get; set; } 
    }
}
