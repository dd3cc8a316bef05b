/*
 * Prepares a machine for the key storage provider in a fixed sequence. It registers the interop
 * assemblies with RegAsm (the 64-bit one only on a 64-bit OS) and deletes the old eSignerCSP app
 * data folder. It installs the root and intermediate certificates found under
 * AppData\eSignerCKA\CA and moves esignerapp.data from the program folder into AppData\eSignerCKA.
 * Finally it copies the matching provider DLL builds into the system folders under one shared
 * name. Failures are written to LOG and not reported to the caller. An exception that escapes a
 * step without its own handler skips every step after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace eSignerCSP.Config
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            try
            {              
                // A 2000 ms limit applies; if RegAsm is still running then, the logged code is -1
                // and setup continues regardless.
                int ret = ExecuteCommand($"{RegAsmPath} /codebase /tlb \"{Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)}\\{InteropModule}\" /tlb:eSignerCSP.Interop.tlb /codebase", 2000);
                UI.Utils.LOG.Write("32bit. Register Ksp Interop code: " + ret.ToString());

                if (Environment.Is64BitOperatingSystem)
                {
                    ret = ExecuteCommand($"{RegAsmx64Path} /codebase /tlb \"{Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)}\\{InteropModulex64}\" /tlb:eSignerCSP.Interopx64.tlb /codebase", 2000);
                    UI.Utils.LOG.Write("64bit. Register Ksp Interop code: " + ret.ToString());
                }

                string pathAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eSignerCKA");
                string pathOldFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eSignerCSP");
                string pathCertificate;
                string pathData;

                //remove old configuration eSignerCSP folder
                try
                {
                    // Files and subfolders are removed first so that the final non-recursive
                    // Delete finds the folder empty. Any failure is logged and the rest of setup
                    // still runs.
                    if (Directory.Exists(pathOldFolder))
                    {
                        var dir = new DirectoryInfo(pathOldFolder);

                        //delete files
                        foreach (var file in dir.GetFiles()) file.Delete();

                        //delete folders
                        foreach (var subDirectory in dir.GetDirectories()) subDirectory.Delete(true);

                        dir.Delete();
                    }
                }
                catch (Exception ex)
                {
                    UI.Utils.LOG.Error(ex);
                }

                // Roots are installed before intermediates; each certificate that is already
                // present is skipped.
                InstallCertRoot();
                InstallCertCA();

                pathCertificate = Path.Combine(pathAppData, "USER_CERT");
                // Creating USER_CERT also creates AppData\eSignerCKA, which the File.Copy below
                // needs as its target folder.
                if (!Directory.Exists(pathCertificate))
                {
                    Directory.CreateDirectory(pathCertificate);
                }

                pathData = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), KSP_CONFIG_FILE);

                if (File.Exists(pathData))
                {
                    try
                    {
                        string pathDataNew = Path.Combine(pathAppData, KSP_CONFIG_FILE);
                        // An existing copy in the app folder is overwritten. The source is deleted
                        // only after the copy succeeds, so a failed copy leaves it in place.
                        File.Copy(pathData, pathDataNew, true);
                        File.Delete(pathData);
                    }
                    catch (Exception ex)
                    {
                        UI.Utils.LOG.Error(ex);
                    }
                }

                // The 64-bit build goes to the system directory and the 32-bit build to the x86
                // system folder, both under the name KSP_DRIVER_NAME. On a 32-bit OS only the
                // 32-bit build is copied.
                if (Environment.Is64BitOperatingSystem)
                {
                    CopyFile(Environment.SystemDirectory, KSP_DRIVER_64);
                    CopyFile(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), KSP_DRIVER_32);
                }
                else
                {
                    CopyFile(Environment.SystemDirectory, KSP_DRIVER_32);
                }

            }
            catch (Exception ex)
            {
                UI.Utils.LOG.Error(ex);
            }

        }


        /// <summary>
        /// Fixed locations of the .NET Framework 4 RegAsm, 32-bit and 64-bit.
        /// </summary>
        private static readonly string RegAsmPath = @"C:\Windows\Microsoft.NET\Framework\v4.0.30319\RegAsm.exe";
        private static readonly string RegAsmx64Path = @"C:\Windows\Microsoft.NET\Framework64\v4.0.30319\RegAsm.exe";
        private static readonly string InteropModule = "eSignerCSP.Interop.dll";
        private static readonly string InteropModulex64 = "eSignerCSP.Interopx64.dll";
        private static readonly string KSP_DRIVER_32 = "eSignerKSP32.dll";
        private static readonly string KSP_DRIVER_64 = "eSignerKSP64.dll";
        /// <summary>
        /// Name that either build takes in its target system folder.
        /// </summary>
        private static readonly string KSP_DRIVER_NAME = "eSignerKSP.dll";
        private static readonly string KSP_CONFIG_FILE = "esignerapp.data";

        /// <summary>
        /// Returns true when the certificate was already in the named store at either location, was
        /// a root that Windows already trusts, or was added at storeLocation. Any exception, such
        /// as an unreadable file or a store that cannot be written, gives false; the callers ignore
        /// the result.
        /// </summary>
        private static bool InstallCertificate(string cerFileName, StoreLocation storeLocation, StoreName name)
        {
            try
            {
                X509Certificate2 certificate = new X509Certificate2(cerFileName);

                if (IsCertificateInstalled(certificate, name))
                {
                    return true;
                }

                if (name == StoreName.Root && IsTrustedRoot(certificate))
                {
                    UI.Utils.LOG.Write("Root already trusted by Windows, skip install: " + certificate.Subject);
                    return true;
                }

                X509Store store = new X509Store(name, storeLocation);

                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);

                store.Close();

                UI.Utils.LOG.Write("Installed certificate to " + storeLocation.ToString() + "\\" + name.ToString() + ": " + certificate.Subject);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Looks the thumbprint up in the named store under CurrentUser, then LocalMachine.
        /// OpenExistingOnly avoids creating a missing store; a store that fails to open is skipped
        /// and the next location is tried.
        /// </summary>
        private static bool IsCertificateInstalled(X509Certificate2 certificate, StoreName name)
        {
            foreach (StoreLocation location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                X509Store store = new X509Store(name, location);

                try
                {
                    store.Open(OpenFlags.OpenExistingOnly);

                    if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0)
                    {
                        return true;
                    }
                }
                catch { }
                finally
                {
                    store.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Chain building succeeds only when Windows already trusts the certificate as a root.
        /// Revocation is not checked, and downloads are limited to 10 seconds; any error counts as
        /// not trusted.
        /// </summary>
        private static bool IsTrustedRoot(X509Certificate2 certificate)
        {
            try
            {
                using (X509Chain chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
                    return chain.Build(certificate);
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Installs every .cer file in the Intermediate folder into the current user's intermediate
        /// CA store. A missing folder makes GetFiles throw, so nothing is installed. A failure on
        /// one file does not stop the loop, because InstallCertificate catches its own errors.
        /// </summary>
        public static void InstallCertCA()
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\eSignerCKA\CA\Intermediate");

                foreach (var file in folder.GetFiles("*.cer"))
                {
                    InstallCertificate(file.FullName, StoreLocation.CurrentUser, StoreName.CertificateAuthority);
                }
            }
            catch { }

        }

        /// <summary>
        /// Installs every .cer file in the Root folder into the current user's Root store, with the
        /// same handling of a missing folder.
        /// </summary>
        public static void InstallCertRoot()
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\eSignerCKA\CA\Root");

                foreach (var file in folder.GetFiles("*.cer"))
                {
                    InstallCertificate(file.FullName, StoreLocation.CurrentUser, StoreName.Root);
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the file to the system directory.
        /// </summary>
        /// <param name="pathSys">Target system directory.</param>
        /// <param name="fileName">Name of the file.</param>
        private static bool CopyFile(string pathSys, string fileName)
        {
            // The target is written only when it is missing or its SHA-256 differs from the
            // source. For example, an unchanged driver is left untouched. A missing source or a
            // locked target is logged and gives false.
            try
            {
                var pathLocal = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), fileName);
                FileInfo fiNew = new FileInfo(pathLocal);
                FileInfo fiOld = new FileInfo(Path.Combine(pathSys, KSP_DRIVER_NAME));

                if (fiOld.Exists)
                {
                    if (!SHA256CheckSum(pathLocal).Equals(SHA256CheckSum(fiOld.FullName)))
                    {
                        fiNew.CopyTo(fiOld.FullName, true);
                    }
                }
                else
                {
                    fiNew.CopyTo(fiOld.FullName, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                UI.Utils.LOG.Error(ex);
            }
            return false;
        }


        /// <summary>
        /// Returns the base64 SHA-256 of the file's bytes and throws if the file cannot be opened;
        /// CopyFile catches that.
        /// </summary>
        public static string SHA256CheckSum(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                using (FileStream file = File.OpenRead(filePath))
                {
                    return Convert.ToBase64String(sha256.ComputeHash(file));
                }
            }
        }

        /// <summary>
        /// Runs the command through cmd /C, so the code is cmd's exit code. After the timeout the
        /// process is left running, and Close only releases the handle.
        /// </summary>
        public static int ExecuteCommand(string command, int timeout)
        {
            ProcessStartInfo processInfo;
            Process process;

            processInfo = new ProcessStartInfo("cmd.exe", "/C " + command);
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = true;

            process = Process.Start(processInfo);
            process.WaitForExit(timeout);

            int exitCode = process.HasExited ? process.ExitCode : -1;
            process.Close();

            return exitCode;
        }

    }
}
