using Newtonsoft.Json;

namespace eSignerCSP.API.Common
{
    /// <summary>
    /// signing authorization mode
    /// </summary>
    public enum CRED_MODE
    {
        /// <summary>
        /// Values are written out explicitly so their numbers stay fixed if members are reordered.
        /// </summary>
        manual = 0,
        automated = 1
    }
}
