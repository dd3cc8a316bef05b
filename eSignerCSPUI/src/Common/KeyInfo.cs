/*
 * Key section of credential info; GetCertificate takes the first algo entry as signAlgo.
 */
using System.Collections.Generic;

namespace eSignerCSP.UI.Common
{
    /// <summary>
    /// key info
    /// </summary>
    public class KeyInfo
    {
        public string status { get; set; }

        public List<string> algo { get; set; }

        public int len { get; set; }
    }
}
