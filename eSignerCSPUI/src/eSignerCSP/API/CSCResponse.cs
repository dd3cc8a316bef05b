using Newtonsoft.Json;
using System.Collections.Generic;

namespace eSignerCSP.API
{
    /// <summary>
    /// Error body of the OAuth and CSC services.
    /// </summary>
    public class ErrorResponse
    {
        public string error { get; set; }

        public string error_description { get; set; }
    }

    /// <summary>
    /// The same error body, as the CSC calls read it.
    /// </summary>
    public class CSCError : ErrorResponse
    {
    }

    /// <summary>
    /// credentials/authorize response. SAD is required, so an error body fails to parse and the
    /// caller reads it as a CSCError.
    /// </summary>
    public class CSCSAD
    {
        [JsonProperty(Required = Required.Always)]
        public string SAD { get; set; }
    }

    /// <summary>
    /// signatures/signHash response: base64 signatures in the order of the hashes.
    /// </summary>
    public class CSCSignature
    {
        public List<string> signatures { get; set; }
    }
}
