using eSignerCSP.API.Common;
using eSignerCSP.UI.Utils;
using Newtonsoft.Json;
using System;
using System.IO;

namespace eSignerCSP.API.Utils
{
    /// <summary>
    /// Reads and writes esignerapp.data in the application folder.
    /// </summary>
    public class AppUtils
    {
        /// <summary>
        /// Returns null when the file is missing or cannot be parsed.
        /// </summary>
        public static ApiInfo GetAppInfo()
        {
            try
            {
                return JsonConvert.DeserializeObject<ApiInfo>(File.ReadAllText(CSCConstant.APP_DATA_FILE));
            }
            catch (Exception e)
            {
                LOG.Error("Can not read app info. err: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// A null appInfo writes nothing.
        /// </summary>
        public static bool UpdateAppInfo(ApiInfo appInfo)
        {
            if (appInfo == null) return false;

            Directory.CreateDirectory(CSCConstant.APP_FOLDER);
            return FileUtils.WriteFile(JsonConvert.SerializeObject(appInfo, Formatting.Indented), CSCConstant.APP_DATA_FILE);
        }
    }
}
