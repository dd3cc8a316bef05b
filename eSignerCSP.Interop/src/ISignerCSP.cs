/*
 * Declares an interop interface through which callers query and use the key held in a named
 * container, passing each container name, and the hash to sign, as a BSTR string.
 */
using System.Runtime.InteropServices;

namespace eSignerCSP.Interop
{
    /// <summary>
    /// This GUID is the interface identifier that COM callers bind to, so changing it breaks
    /// existing clients.
    /// </summary>
    [Guid("0D334E0F-F366-4404-B7EF-F22411606F2D")]
    public interface ISignerCSP
    {
        /// <summary>
        /// Both arguments are marshaled as BSTR strings.
        /// </summary>
        string SignHash([MarshalAs(UnmanagedType.BStr)] string containerName, [MarshalAs(UnmanagedType.BStr)] string hash);
        int GetKeyLength([MarshalAs(UnmanagedType.BStr)] string containerName);
        int GetKeytype([MarshalAs(UnmanagedType.BStr)] string containerName);
        string GetCertEncoded([MarshalAs(UnmanagedType.BStr)] string containerName);
        string extractKeyModulus([MarshalAs(UnmanagedType.BStr)] string containerName);
        string getPublicExponentFromInterop([MarshalAs(UnmanagedType.BStr)] string containerName);
        int GetKeyAlgorithm([MarshalAs(UnmanagedType.BStr)] string containerName);

    }
}
