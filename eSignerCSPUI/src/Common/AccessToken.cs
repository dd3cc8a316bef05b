using Newtonsoft.Json;

namespace eSignerCSP.UI.Common
{
    /// <summary>
    /// access token
    /// </summary>
    public class AccessToken
    {
        // Token string
        public string access_token { get; set; }

        // Token type
        public string token_type { get; set; }

        // Expiration time of token
        public string expires_in { get; set; }

        // Refresh token
        public string refresh_token { get; set; }

        // Create date
        public string created_at { get; set; }
    }
}
