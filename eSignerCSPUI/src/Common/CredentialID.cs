/*
 * Credential-list result. credentialIDs holds the plain IDs, and credentialWithType pairs each ID
 * with the client-data type it was listed under.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace eSignerCSP.UI.Common
{
    public class CredentialID
    {
        public List<string> credentialIDs { get; set; }

        public List<CredentialInfoWithType> credentialWithType { get; set; }
    }

    public class CredentialInfoWithType
    {
        public string type { get; set; }
        public string credentialId { get; set; }
    }
}
