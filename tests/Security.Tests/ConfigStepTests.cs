using eSignerCSP.API.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Security.Tests
{
    [Collection("server")]
    public class ConfigStepTests
    {
        private readonly ServerFixture fixture;

        public ConfigStepTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        [Theory]
        [InlineData("0", "0")]
        [InlineData("3", "-1")] // a registration that outlasts the two seconds the step waits for it
        public void PostInstallRegistersInstallsTheCAsAndMovesTheAppData(string cmdSeconds, string code)
        {
            var run = Path.Combine(CSCConstant.APP_FOLDER, "run");
            Directory.CreateDirectory(run);
            foreach (var file in Directory.GetFiles(Path.Combine(ServerFixture.Root, "eSignerCSP.Config", "bin", ServerFixture.Configuration, "net48")))
            {
                File.Copy(file, Path.Combine(run, Path.GetFileName(file)), true);
            }
            Directory.CreateDirectory(Path.Combine(fixture.Home, "eSignerCSP", "old"));
            foreach (var folder in new[] { "Root", "Intermediate" })
            {
                Directory.CreateDirectory(Path.Combine(CSCConstant.APP_FOLDER, "CA", folder));
                foreach (var file in Directory.GetFiles(Path.Combine(fixture.Home, "ca", folder)))
                {
                    File.Copy(file, Path.Combine(CSCConstant.APP_FOLDER, "CA", folder, Path.GetFileName(file)));
                }
            }
            File.Delete(CSCConstant.APP_DATA_FILE);

            var startInfo = new ProcessStartInfo("mono", "eSignerCSP.Config.exe") { UseShellExecute = false, WorkingDirectory = run };
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(ServerFixture.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["CMD_LOG"] = Path.Combine(run, "cmd.log");
            startInfo.EnvironmentVariables["CMD_SLEEP"] = cmdSeconds;
            Process.Start(startInfo).WaitForExit();

            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(CSCConstant.APP_FOLDER, "KSP"), "??-??-????.log")[0]);
            Assert.Contains("32bit. Register Ksp Interop code: " + code, log);
            Assert.Contains("64bit. Register Ksp Interop code: " + code, log);
            Assert.Equal(2, File.ReadAllLines(Path.Combine(run, "cmd.log")).Length);
            Assert.False(Directory.Exists(Path.Combine(fixture.Home, "eSignerCSP")));
            Assert.True(Directory.Exists(CSCConstant.CERTIFICATE_FOLDER));
            Assert.True(File.Exists(CSCConstant.APP_DATA_FILE));
            Assert.False(File.Exists(Path.Combine(run, "esignerapp.data")));
            Assert.True(File.Exists(Path.Combine(run, "eSignerKSP.dll")));
            Assert.Single(Find(StoreName.Root, Path.Combine(fixture.Home, "ca", "Root", "root.cer")));
            Assert.Single(Find(StoreName.CertificateAuthority, Path.Combine(fixture.Home, "ca", "Intermediate", "intermediate.cer")));
        }

        private static X509Certificate2Collection Find(StoreName storeName, string cerFile)
        {
            var store = new X509Store(storeName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindByThumbprint, new X509Certificate2(cerFile).Thumbprint, false);
        }
    }
}
