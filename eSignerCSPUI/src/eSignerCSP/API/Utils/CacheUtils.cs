using eSignerCSP.API.Common;
using eSignerCSP.UI.Common;
using eSignerCSP.UI.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace eSignerCSP.API.Utils
{
    /// <summary>
    /// Token pairs by user name, kept in a file of the application folder so that a sign-in in one
    /// process serves the others.
    /// </summary>
    public class CacheUtils
    {
        /// <summary>
        /// Stamps created_at with the current time, from which the token's expires_in counts.
        /// </summary>
        public static void AddToken(AccessToken token, string userName)
        {
            if (token == null || userName == null) return;

            token.created_at = DateTime.UtcNow.ToString("o");
            var tokens = ReadTokens();
            tokens[userName] = token;
            Directory.CreateDirectory(CSCConstant.APP_FOLDER);
            FileUtils.WriteFile(JsonConvert.SerializeObject(tokens), CSCConstant.TOKEN_CACHE_FILE);
        }

        /// <summary>
        /// Returns null for an unknown user and for a token past its expires_in.
        /// </summary>
        public static AccessToken GetToken(string userName)
        {
            AccessToken token;
            if (userName == null || !ReadTokens().TryGetValue(userName, out token)) return null;

            try
            {
                var createdAt = DateTime.Parse(token.created_at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (createdAt.AddSeconds(double.Parse(token.expires_in, CultureInfo.InvariantCulture)) > DateTime.UtcNow)
                {
                    return token;
                }
            }
            catch (Exception e)
            {
                LOG.Error("Can not read the cached token. err: " + e.Message);
            }
            return null;
        }

        private static Dictionary<string, AccessToken> ReadTokens()
        {
            var json = FileUtils.ReadFileToString(CSCConstant.TOKEN_CACHE_FILE);
            return (json != null ? JsonConvert.DeserializeObject<Dictionary<string, AccessToken>>(json) : null) ?? new Dictionary<string, AccessToken>();
        }
    }
}
