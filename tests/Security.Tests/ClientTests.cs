using eSignerCSP.API;
using eSignerCSP.API.Common;
using eSignerCSP.API.Utils;
using eSignerCSP.UI.Common;
using eSignerCSP.UI.Utils;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Security.Tests
{
    [Collection("server")]
    public class ClientTests
    {
        private readonly ServerFixture fixture;

        public ClientTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        [Fact]
        public void SignsInListsFetchesAuthorizesAndSigns()
        {
            var client = new CSCClient();
            string message, refreshToken;
            int code;
            var token = client.GetAccessToken(ServerFixture.User, ServerFixture.Password, out message, out refreshToken);
            Assert.NotNull(token);

            Assert.Equal(new[] { "alice-ds-1" }, client.GetCredentialIdV2(token, "DS", out message, out code).credentialIDs);
            var all = client.GetCredentialIdV2(token, out message, out code);
            Assert.Equal(new[] { "EVCS:alice-evcs-1", "DS:alice-ds-1" }, all.credentialWithType.Select(c => c.type + ":" + c.credentialId));

            var cert = client.GetCertificate(token, "alice-ds-1", "DS", out message);
            Assert.Equal(3, cert.certChain.Count);
            Assert.Equal("1.2.840.113549.1.1.11", cert.signAlgo);

            var hash = Convert.ToBase64String(SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 }));
            var sad = client.CredentialAuthorize(token, "alice-ds-1", cert.signAlgo, hash, ServerFixture.Otp(), out message);
            var signature = client.SignHash(token, "alice-ds-1", cert.signAlgo, hash, sad, out message);
            Assert.True(cert.certChain[0].GetRSAPublicKey().VerifyHash(Convert.FromBase64String(hash), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            var userConfig = client.GetUserConfig(ServerFixture.User, null, null, null, cert.serialNumber + ".cer", out code);
            Assert.Equal("alice-ds-1", userConfig.CredentialCert.CredentialID);
            Assert.Equal("DS", userConfig.CertType);
            Assert.Equal("DS", client.GetUserConfig(ServerFixture.User, null, null, "EVCS", cert.serialNumber + ".cer", out code).CertType);
        }

        [Fact]
        public void ErrorPathsTheClientChecks()
        {
            var client = new CSCClient();
            string message, refreshToken;
            int code;
            Assert.Null(client.GetAccessToken(ServerFixture.User, "wrong", out message, out refreshToken));
            Assert.Contains("invalid_grant", message);

            var token = client.GetAccessToken(ServerFixture.User, ServerFixture.Password, out message, out refreshToken);
            Assert.Null(client.CredentialAuthorize(token, "alice-ds-1", "1.2.840.113549.1.1.11", "AAAA", "000000", out message));
            Assert.Equal("invalid otp", message);

            // A token past its lifetime: the server refuses it, and the cache does not hand it out.
            string shortUrl;
            var shortLived = ServerFixture.StartServer("--tokenSeconds 1", out shortUrl);
            try
            {
                var apiInfo = AppUtils.GetAppInfo();
                apiInfo.api_url = shortUrl + "/csc/v1/";
                apiInfo.auth_url = shortUrl + "/oauth2/token";
                AppUtils.UpdateAppInfo(apiInfo);
                client = new CSCClient();
                token = client.GetAccessToken(ServerFixture.User, ServerFixture.Password, out message, out refreshToken);
                Assert.NotNull(CacheUtils.GetToken(ServerFixture.User));
                System.Threading.Thread.Sleep(1500);
                Assert.Null(client.GetCredentialIdV2(token, "DS", out message, out code));
                Assert.Equal((int)CSC_Code.tokenExpired, code);
                Assert.Null(CacheUtils.GetToken(ServerFixture.User));
            }
            finally
            {
                shortLived.Kill();
            }
        }

        [Fact]
        public void AccountReadsBackOnlyWithItsOwnMasterKey()
        {
            var key = Path.Combine(fixture.Home, "own.key");
            var otherKey = Path.Combine(fixture.Home, "other.key");
            Assert.True(AccountUtils.CreateMasterKey(key) && AccountUtils.CreateMasterKey(otherKey));
            Assert.True(AccountUtils.SaveAccount(new AccountInfo2 { UserName = ServerFixture.User, Password = ServerFixture.Password, TOTPSecret = ServerFixture.TotpSecret }, key));

            Assert.Equal(ServerFixture.Password, AccountUtils.LoadAccount(key).Password);
            Assert.Null(AccountUtils.LoadAccount(otherKey));
        }

        [Fact]
        public void LoadWritesFilesInstallsAndRemembersTheUser()
        {
            string message;
            Assert.Null(CertUtil.LoadCertificates(ServerFixture.User, "wrong", StoreLocation.CurrentUser, out message));

            var certs = CertUtil.LoadCertificates(ServerFixture.User, ServerFixture.Password, StoreLocation.CurrentUser, out message);
            Assert.Equal(new[] { "EVCS", "DS" }, certs.Select(c => c.certType));

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (var cert in certs)
            {
                Assert.True(File.Exists(Path.Combine(CSCConstant.CERTIFICATE_FOLDER, cert.serialNumber + ".cer")));
                Assert.Single(store.Certificates.Find(X509FindType.FindBySerialNumber, cert.serialNumber, false));
            }
            Assert.Equal(2, Directory.GetFiles(CSCConstant.CERTIFICATE_FOLDER).Length);
            Assert.Equal(ServerFixture.User, AppUtils.GetAppInfo().user_name);
        }
    }
}
