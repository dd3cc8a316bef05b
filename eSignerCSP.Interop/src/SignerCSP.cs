using eSignerCSP.API.Common;
using eSignerCSP.API.Utils;
using eSignerCSP.UI.Utils;
using OtpNet;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace eSignerCSP.Interop
{
    /// <summary>
    /// What the native key storage provider calls. A container is the name of a file in the
    /// certificate folder, "SERIAL.cer"; keys never leave the CSC service, which signs the hashes.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("6B1E7C52-3F0A-4D8E-9A51-2C7D40E8B913")]
    [ProgId("eSignerCSP.Interop.SignerCSP")]
    public class SignerCSP : ISignerCSP
    {
        private const int AT_KEYEXCHANGE = 1;
        private const int AT_SIGNATURE = 2;
        private const int CALG_RSA_SIGN = 0x2400;
        private const int CALG_ECDSA = 0x2203;
        private const string OID_EC_PUBLIC_KEY = "1.2.840.10045.2.1";

        /// <summary>
        /// Signs a base64 hash with the container's credential and returns the base64 signature,
        /// or null with the reason logged. The automated mode signs in with the saved account and
        /// computes the OTP; the manual mode uses the token of the last loaded user and asks for it.
        /// </summary>
        public string SignHash(string containerName, string hash)
        {
            try
            {
                var cert = ReadCertificate(containerName);
                var appInfo = AppUtils.GetAppInfo();
                if (cert == null || appInfo == null) return null;

                var account = appInfo.cred_mode == CRED_MODE.automated ? AccountUtils.LoadAccount(appInfo.master_key) : null;
                if (appInfo.cred_mode == CRED_MODE.automated && account == null)
                {
                    LOG.Error("SignHash: the saved account can not be read.");
                    return null;
                }

                int code;
                var client = new CSCClient();
                var userConfig = account != null
                    ? client.GetUserConfig(account.UserName, account.Password, null, null, containerName, out code)
                    : client.GetUserConfig(appInfo.user_name, null, null, null, containerName, out code);
                if (userConfig == null)
                {
                    LOG.Error("SignHash: no credential for container " + containerName);
                    return null;
                }

                string otp;
                if (account != null)
                {
                    var pair = account.Certificates?.FirstOrDefault(c => cert.SerialNumber.Equals(c.CertSerial, StringComparison.OrdinalIgnoreCase));
                    otp = new Totp(Base32Encoding.ToBytes(pair != null ? pair.TOTPSecret : account.TOTPSecret)).ComputeTotp();
                }
                else
                {
                    Console.Write("OTP for " + cert.Subject + ": ");
                    otp = Console.ReadLine();
                }

                string message;
                var credential = userConfig.CredentialCert;
                var sad = client.CredentialAuthorize(userConfig.AccessToken, credential.CredentialID, credential.SignAlgo, hash, otp, out message);
                var signature = sad != null ? client.SignHash(userConfig.AccessToken, credential.CredentialID, credential.SignAlgo, hash, sad, out message) : null;
                if (signature == null) LOG.Error("SignHash: container " + containerName + " .err: " + message);
                return signature;
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
            return null;
        }

        public int GetKeyLength(string containerName)
        {
            var cert = ReadCertificate(containerName);
            if (cert == null) return -1;
            return IsEcdsa(cert) ? cert.GetECDsaPublicKey().KeySize : cert.GetRSAPublicKey().KeySize;
        }

        /// <summary>
        /// AT_KEYEXCHANGE where the key usage allows key encipherment, else AT_SIGNATURE.
        /// </summary>
        public int GetKeytype(string containerName)
        {
            var cert = ReadCertificate(containerName);
            if (cert == null) return -1;
            var keyUsage = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            return keyUsage == null || keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.KeyEncipherment) ? AT_KEYEXCHANGE : AT_SIGNATURE;
        }

        public string GetCertEncoded(string containerName)
        {
            var cert = ReadCertificate(containerName);
            return cert != null ? Convert.ToBase64String(cert.RawData) : null;
        }

        public string extractKeyModulus(string containerName)
        {
            var cert = ReadCertificate(containerName);
            return cert != null ? Convert.ToBase64String(cert.GetRSAPublicKey().ExportParameters(false).Modulus) : null;
        }

        public string getPublicExponentFromInterop(string containerName)
        {
            var cert = ReadCertificate(containerName);
            return cert != null ? Convert.ToBase64String(cert.GetRSAPublicKey().ExportParameters(false).Exponent) : null;
        }

        public int GetKeyAlgorithm(string containerName)
        {
            var cert = ReadCertificate(containerName);
            if (cert == null) return -1;
            return IsEcdsa(cert) ? CALG_ECDSA : CALG_RSA_SIGN;
        }

        private static bool IsEcdsa(X509Certificate2 cert)
        {
            return cert.PublicKey.Oid.Value == OID_EC_PUBLIC_KEY;
        }

        /// <summary>
        /// Returns null, logged, for an unknown container.
        /// </summary>
        private static X509Certificate2 ReadCertificate(string containerName)
        {
            try
            {
                var path = Path.Combine(CSCConstant.CERTIFICATE_FOLDER, containerName);
                if (File.Exists(path)) return new X509Certificate2(path);
                LOG.Error("Unknown container: " + containerName);
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
            return null;
        }
    }
}
