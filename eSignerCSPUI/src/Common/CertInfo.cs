/*
 * Certificate section of a credential-info response. GetCertificate reads certificates as base64
 * entries, treating the first as the signing certificate, and uses validTo as the expiry text.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace eSignerCSP.UI.Common
{
    /// <summary>
    /// certificate info
    /// </summary>
    public class CertInfo
    {
        public string status { get; set; }

        public List<string> certificates { get; set; }

        public string issuerDN { get; set; }

        public string serialNumber { get; set; }

        public string subjectDN { get; set; }

        public string validFrom { get; set; }

        public string validTo { get; set; }
    }
}
