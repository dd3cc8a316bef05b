/*
 * Runs the command-line tool through Program.Main and its parser CommandLineInfo. Each test checks
 * the exit code (0 on success, 1 on refusal) and what the command leaves in the app info, the
 * account key file, CERTIFICATE_FOLDER and the CurrentUser My store. The constructor only resets
 * the application folder, so each test writes its own configuration.
 */
using eSignerCKATool;
using eSignerCSP.API.Common;
using eSignerCSP.API.Utils;
using eSignerCSP.UI.Utils;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Security.Tests
{
    [Collection("server")]
    public class ToolTests
    {
        private readonly string keyFile;

        public ToolTests(ServerFixture fixture)
        {
            fixture.Reset();
            keyFile = Path.Combine(CSCConstant.APP_FOLDER, "master.key");
        }

        [Fact]
        public void ConfigLoadUnload()
        {
            // Here -totp gets the real TOTP secret. Config stores it in the account and sets the
            // credential mode to automated.
            Assert.Equal(0, Program.Main(new[] { "config", "-user", ServerFixture.User, "-pass", ServerFixture.Password, "-totp", ServerFixture.TotpSecret, "-key", keyFile }));
            var appInfo = AppUtils.GetAppInfo();
            Assert.Equal(CRED_MODE.automated, appInfo.cred_mode);
            Assert.False(appInfo.run_firstime);
            Assert.Equal(ServerFixture.TotpSecret, AccountUtils.LoadAccount(appInfo.master_key).TOTPSecret);

            // load with -store 0 writes two certificate files and puts the first one into the My
            // store, where it is found exactly once by serial.
            Assert.Equal(0, Program.Main(new[] { "load", "-store", "0" }));
            var files = Directory.GetFiles(CSCConstant.CERTIFICATE_FOLDER);
            Assert.Equal(2, files.Length);
            var serial = new X509Certificate2(files[0]).SerialNumber;
            Assert.Single(FindInMyStore(serial));

            // unload removes both the files and the store entry.
            Assert.Equal(0, Program.Main(new[] { "unload" }));
            Assert.Empty(Directory.GetFiles(CSCConstant.CERTIFICATE_FOLDER));
            Assert.Empty(FindInMyStore(serial));
        }

        [Fact]
        public void ConfigKeepsAnExistingKeyFileUnlessToldToOverwriteIt()
        {
            File.WriteAllText(keyFile, "existing");
            // Without -r, config exits with 1 and leaves an existing key file unchanged.
            Assert.Equal(1, Program.Main(new[] { "config", "-user", "u", "-pass", "p", "-key", keyFile }));
            Assert.Equal("existing", File.ReadAllText(keyFile));

            // -r allows the overwrite. -secretcode takes serial,secret, so AB12 becomes the stored
            // certificate serial, and sandbox mode makes the client use sandbox_api_url.
            Assert.Equal(0, Program.Main(new[] { "config", "-r", "-mode", "sandbox", "-user", "u", "-pass", "p", "-secretcode", "AB12,SECRET", "-key", keyFile }));
            Assert.Equal("AB12", AccountUtils.LoadAccount(keyFile).Certificates[0].CertSerial);
            Assert.Equal(ServerFixture.SandboxApiUrl, new CSCClient().API_URL);

            // With the API pointed at the sandbox URL, load exits with 1.
            Assert.Equal(1, Program.Main(new[] { "load" }));
        }

        [Fact]
        public void ParserRefusesBadCommandLines()
        {
            // Each of these must fail both in Build and in Main: no arguments, -user with no
            // value, -secretcode AB12 alone, -store 2 and a non-numeric -store.
            foreach (var args in new[] { new string[0], new[] { "config", "-user" }, new[] { "config", "-secretcode", "AB12" }, new[] { "load", "-store", "2" }, new[] { "load", "-store", "x" } })
            {
                Assert.False(new CommandLineInfo().Build(args));
                Assert.Equal(1, Program.Main(args));
            }

            var info = new CommandLineInfo();
            // The word after -pass is taken as its value even when it is a command name, and the
            // command stays config.
            Assert.True(info.Build(new[] { "config", "-user", "u", "-pass", "load", "-key", keyFile }));
            Assert.Equal((int)CommandLineEnum.config, info.command);
            Assert.Equal("load", info.accountInfo.Password);
        }

        private static X509Certificate2Collection FindInMyStore(string serial)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Passing validOnly false makes Find count a certificate even if it would fail chain
            // validation.
            return store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false);
        }
    }
}
