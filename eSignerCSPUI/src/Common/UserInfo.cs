/*
 * User name and tokens; GetUserConfig fills in all three.
 */
namespace eSignerCSP.UI.Common
{
    public class UserInfo
    {
        public string UserName { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }
    }
}
