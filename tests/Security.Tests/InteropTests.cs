/*
 * Checks the SignerCSP container calls against certificates that the command-line tool downloads
 * from the server process. The constructor gives each test a fresh application folder, writes an
 * account key file with config and runs load, so CERTIFICATE_FOLDER holds certificate files whose
 * names serve as container names. Because they share the "server" collection, xUnit runs these
 * tests one after another with ToolTests, and all of them use the same application folder.
 */
using eSignerCKATool;
using eSignerCSP.API.Common;
using eSignerCSP.Interop;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Security.Tests
{
    [Collection("server")]
    public class InteropTests
    {
        private readonly string keyFile;
        private readonly ISignerCSP csp = new SignerCSP();

        public InteropTests(ServerFixture fixture)
        {
            fixture.Reset();
            keyFile = Path.Combine(CSCConstant.APP_FOLDER, "master.key");
            Program.Main(new[] { "config", "-user", ServerFixture.User, "-pass", ServerFixture.Password, "-totp", "AAAAAAAA", "-key", keyFile });
            Program.Main(new[] { "load" });
        }

        [Fact]
        public void SignHashUsesTheSecretOfTheContainersCertificate()
        {
            var file = Directory.GetFiles(CSCConstant.CERTIFICATE_FOLDER)[0];
            var container = Path.GetFileName(file);
            var hash = SHA256.Create().ComputeHash(new byte[] { 4, 5, 6 });
            // With no secret code configured for this certificate, SignHash returns null.
            Assert.Null(csp.SignHash(container, Convert.ToBase64String(hash)));

            // -r lets config replace the key file written in the constructor. -secretcode pairs
            // the file name without its extension, taken as the certificate serial, with the TOTP
            // secret.
            Program.Main(new[] { "config", "-r", "-user", ServerFixture.User, "-pass", ServerFixture.Password, "-totp", "AAAAAAAA", "-secretcode", Path.GetFileNameWithoutExtension(file) + "," + ServerFixture.TotpSecret, "-key", keyFile });
            var signature = csp.SignHash(container, Convert.ToBase64String(hash));
            // Verifying with the certificate's own public key, SHA-256 and PKCS#1 v1.5 padding
            // shows that the signature came from that certificate's key.
            Assert.True(new X509Certificate2(file).GetRSAPublicKey().VerifyHash(hash, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void UnknownContainerGivesMinusOneOrNull()
        {
            // A container with no certificate file gives -1 for numeric queries and null for
            // string ones.
            Assert.Equal(-1, csp.GetKeyLength("UNKNOWN.cer"));
            Assert.Equal(-1, csp.GetKeyAlgorithm("UNKNOWN.cer"));
            Assert.Null(csp.GetCertEncoded("UNKNOWN.cer"));
            Assert.Null(csp.SignHash("UNKNOWN.cer", "AAAA"));
        }

        [Fact]
        public void KeyValuesOfAnRsaCertificate()
        {
            var file = Directory.GetFiles(CSCConstant.CERTIFICATE_FOLDER)[0];
            var container = Path.GetFileName(file);
            var cert = new X509Certificate2(file);
            var key = cert.GetRSAPublicKey().ExportParameters(false);

            Assert.Equal(Convert.ToBase64String(cert.RawData), csp.GetCertEncoded(container));
            Assert.Equal(2048, csp.GetKeyLength(container));
            Assert.Equal(0x2400, csp.GetKeyAlgorithm(container));
            Assert.Equal(2, csp.GetKeytype(container));
            // Modulus and exponent come back as Base64 of the big-endian bytes that
            // ExportParameters yields.
            Assert.Equal(Convert.ToBase64String(key.Modulus), csp.extractKeyModulus(container));
            Assert.Equal(Convert.ToBase64String(key.Exponent), csp.getPublicExponentFromInterop(container));
        }
    }
}
