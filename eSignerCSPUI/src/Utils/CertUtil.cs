/*
 * Keeps local copies of a user's signing certificates. After sign-in, it fetches each credential's
 * certificate from the remote service through CSCClient. It writes each one as a PEM text file
 * named by serial number into CSCConstant.CERTIFICATE_FOLDER, and adds it to a Windows certificate
 * store. Both SaveCertificate overloads first empty that folder, so it holds only the latest
 * batch. Errors are logged through log4net or swallowed, and reported through return values rather
 * than thrown.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using eSignerCSP.UI.Common;
using eSignerCSP.API.Common;
using eSignerCSP.API.Utils;

namespace eSignerCSP.UI.Utils
{
    public class CertUtil
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Adds the certificate unless one with the same serial number is already in the store.
        /// Returns true in both cases, and false if opening, searching or adding throws.
        /// </summary>
        public static bool InstallCertificate(X509Certificate2 certificate, StoreLocation storeLocation, StoreName storeName)
        {
            try
            {
                X509Store store = new X509Store(storeName, storeLocation);
              
                store.Open(OpenFlags.ReadWrite);

                // Matches on the lowercase hex serial. validOnly is false, so expired or untrusted
                // entries still count as duplicates.
                X509Certificate2Collection resultFind = store.Certificates.Find(X509FindType.FindBySerialNumber, certificate.GetSerialNumberString().ToLower(), false);
                if (resultFind.Count == 0)
                {
                    store.Add(certificate);
                }

                store.Close();
                return true;            
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Replaces the folder contents with one PEM file per non-null certificate, named by its
        /// uppercase hex serial plus ".cer". currentUser is checked only for null. This overload
        /// does not create the folder, so the folder must already exist. A failure on one
        /// certificate is logged and the rest are still written.
        /// </summary>
        public static void SaveCertificate(List<X509Certificate2> certList, UserConfig currentUser)
        {            
            if (currentUser == null)
            {
                _log.Error("Not found current user");
                return;
            }

            // remove all cert file in certificate folder
            FileUtils.DeleteAllFiles(CSCConstant.CERTIFICATE_FOLDER);

            if (certList != null)
            {
                foreach (X509Certificate2 x509Certificate in certList)
                {
                    try
                    {
                        if (x509Certificate == null) continue;                 
                        // write to file
                        string serialNumber = x509Certificate.GetSerialNumberString().ToUpper();
                        // If ExportPEM returns null, Encoding.GetBytes throws. The catch below
                        // logs it and the loop moves on to the next certificate.
                        string pemCert = ExportPEM(x509Certificate);                    
                        FileUtils.WriteFileFromByte(Encoding.UTF8.GetBytes(pemCert), Path.Combine(CSCConstant.CERTIFICATE_FOLDER, serialNumber + ".cer"));                        
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one file per user. The file name comes from the credential's serial number and
        /// the content from UserCert. UserCert is then set to null, so those users no longer carry
        /// the certificate object after this call.
        /// </summary>
        public static void SaveCertificate(List<UserConfig> currentUsers)
        {
            if (currentUsers == null)
            {
                _log.Error("Not found current user");
                return;
            }

            // Creating the folder first lets this overload work on first use.
            if (!Directory.Exists(CSCConstant.CERTIFICATE_FOLDER))
                Directory.CreateDirectory(CSCConstant.CERTIFICATE_FOLDER);

            // remove all cert file in certificate folder
            FileUtils.DeleteAllFiles(CSCConstant.CERTIFICATE_FOLDER);

            if (currentUsers != null)
            {
                foreach (UserConfig user in currentUsers)
                {
                    try
                    {
                        if (user == null) continue;
                        string serialNumber = user.CredentialCert.CertSerialNumber;
                        string pemCert = ExportPEM(user.UserCert);                        
                        FileUtils.WriteFileFromByte(Encoding.UTF8.GetBytes(pemCert), Path.Combine(CSCConstant.CERTIFICATE_FOLDER, serialNumber + ".cer"));
                        user.UserCert = null;
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Signs the user in, takes the certificate of each credential of the three types, writes
        /// them to the certificate folder, installs them into the My store of storeLocation and
        /// remembers the user name. Returns null, with the reason in message, when sign-in fails.
        /// </summary>
        public static List<CertView> LoadCertificates(string userName, string password, StoreLocation storeLocation, out string message)
        {
            var client = new CSCClient();
            string refreshToken;
            int code;
            // On a failed token request, the message from GetAccessToken reaches the caller
            // together with the null result.
            var accessToken = client.GetAccessToken(userName, password, out message, out refreshToken);
            if (accessToken == null) return null;

            var certViews = new List<CertView>();
            var certs = new List<X509Certificate2>();
            // message and code are overwritten here and by each GetCertificate call, so on success
            // message holds the last call's text. Credentials whose certificate lookup returns
            // null are skipped.
            foreach (var credential in client.GetCredentialIdV2(accessToken, out message, out code).credentialWithType)
            {
                var certView = client.GetCertificate(accessToken, credential.credentialId, credential.type, out message);
                if (certView == null) continue;

                certView.certType = credential.type;
                certViews.Add(certView);
                // Only the first certificate of each chain is saved and installed, while the
                // returned CertView keeps the full chain.
                certs.Add(certView.certChain[0]);
            }

            // Needed because the SaveCertificate overload called next does not create the folder
            // itself.
            Directory.CreateDirectory(CSCConstant.CERTIFICATE_FOLDER);
            // A UserConfig carrying only the user name is enough to pass SaveCertificate's null
            // check.
            SaveCertificate(certs, new UserConfig { UserName = userName });
            foreach (var cert in certs)
            {
                // Install results are ignored, so a store failure does not change the returned
                // list.
                InstallCertificate(cert, storeLocation, StoreName.My);
            }

            var appInfo = AppUtils.GetAppInfo();
            if (appInfo != null)
            {
                appInfo.user_name = userName;
                AppUtils.UpdateAppInfo(appInfo);
            }
            return certViews;
        }

        /// <summary>
        /// Wraps the base64 of the certificate's raw bytes between BEGIN and END CERTIFICATE lines.
        /// InsertLineBreaks breaks the base64 every 76 characters. Returns null and logs if
        /// anything throws.
        /// </summary>
        private static string ExportPEM(X509Certificate2 cert)
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("-----BEGIN CERTIFICATE-----");
                builder.AppendLine(Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks));
                builder.AppendLine("-----END CERTIFICATE-----");
                return builder.ToString();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            return null;
        }
    }
}
