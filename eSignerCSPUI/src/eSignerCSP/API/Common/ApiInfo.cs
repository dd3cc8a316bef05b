namespace eSignerCSP.API.Common
{
    /// <summary>
    /// Contents of esignerapp.data.
    /// </summary>
    public class ApiInfo
    {
        public string client_id { get; set; }

        public string client_secret { get; set; }

        public string api_url { get; set; }

        public string auth_url { get; set; }

        public string sandbox_api_url { get; set; }

        public string sandbox_auth_url { get; set; }

        /// <summary>
        /// 0 for product, 1 for sandbox, as eSignerCKATool's -mode sets it.
        /// </summary>
        public int api_mode { get; set; }

        public bool run_firstime { get; set; }

        /// <summary>
        /// Path of the master key file.
        /// </summary>
        public string master_key { get; set; }

        public CRED_MODE cred_mode { get; set; }

        /// <summary>
        /// The account whose certificates were loaded last.
        /// </summary>
        public string user_name { get; set; }
    }
}
