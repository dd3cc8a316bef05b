/*
 * Removes from the Windows personal (My) store each certificate whose .cer file is in the
 * certificate folder, matching by serial number, and then deletes the folder's files.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using eSignerCKATool;
using eSignerCSP.API.Common;
using eSignerCSP.UI.Utils;
using System;
using System.IO;



namespace eSignerCKATool.Tool
{
    public class CertUtils
    {
        /// <summary>
        /// Removes each certificate of the certificate folder from the My store of storeLocation,
        /// then empties the folder.
        /// </summary>
        public static void UnloadCertificates(StoreLocation storeLocation)
        {
            // Without the folder there is nothing to match, so the store is never opened.
            if (!Directory.Exists(CSCConstant.CERTIFICATE_FOLDER)) return;

            X509Store store = new X509Store(StoreName.My, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            foreach (var file in Directory.GetFiles(CSCConstant.CERTIFICATE_FOLDER, "*.cer"))
            {
                var certificate = new X509Certificate2(file);
                // Passing false finds certificates by serial even when they are expired or
                // untrusted; an unmatched serial gives an empty range and removes nothing.
                store.RemoveRange(store.Certificates.Find(X509FindType.FindBySerialNumber, certificate.SerialNumber, false));
                Console.WriteLine("Unloaded " + certificate.Subject + "\t" + certificate.SerialNumber);
            }
            store.Close();

            // This runs only after every file has been read, so a file that fails to load stops
            // the run before anything is deleted.
            FileUtils.DeleteAllFiles(CSCConstant.CERTIFICATE_FOLDER);
        }
    }
}
