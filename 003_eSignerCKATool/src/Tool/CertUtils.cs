using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using eSignerCKATool;



namespace eSignerCKATool.Tool
{
    /// <summary>
    /// Has no members, so callers get nothing from it yet.
    /// </summary>
    public class CertUtils
    {

    }
}
