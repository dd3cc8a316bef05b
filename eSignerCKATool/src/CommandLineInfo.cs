/*
 * Turns the tool's argument array into settings: the command, the API environment, the target
 * certificate store, account credentials with TOTP secrets, and the master key file path. Build
 * reads the arguments once, filling the public properties and both account objects. Options that
 * take a value read it through GetRequiredValue and skip past it. Any exception ends parsing and
 * shows the usage text; afterwards load and unload succeed at once, while config also needs a user
 * name, password and usable key file path.
 */
using eSignerCSP.API;
using eSignerCSP.API.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace eSignerCKATool
{
    /// <summary>
    /// The properties keep their defaults (config command, product mode, CurrentUser store) until
    /// Build overwrites them from the arguments.
    /// </summary>
    public class CommandLineInfo
    {
        /// <summary>
        /// Set only when the command line is empty or parsing throws; the config checks after
        /// parsing print to the console without setting it.
        /// </summary>
        public string ParseError { get; private set; }

        public int apiMode { get; set; } = 0; // 0 for product, 1 for sandbox
        public int command { get; set; } = 0; // 0 for config, 1 for load, 2 for unload

        public int storeType { get; set; } = 0;    // 0 = CurrentUser, 1 = LocalMachine

        /// <summary>
        /// Both account objects get the same user name and password; -totp fills only accountInfo,
        /// while -secretcode entries go only to accountInfo2's certificate list.
        /// </summary>
        public AccountInfo accountInfo { get; set; }

        public AccountInfo2 accountInfo2 { get; set; }

        public string masterKeyFile { get; set; }
        public bool isOverwriteMasterKeyFile { get; set; } = false;

        public CommandLineInfo()
        {
            accountInfo = new AccountInfo();
            accountInfo2 = new AccountInfo2();
            EnsureCertificateList();
        }

        /// <summary>
        /// Parses the command line arguments and validates the required options.
        /// </summary>
        public bool Build(string[] args)
        {
            var hasError = false;

            try
            {
                if (args == null || args.Length == 0)
                {
                    ParseError = "Command line is empty.";
                    DisplayHelp();
                    return false;
                }

                // Options may come in any order and may repeat; a later one overwrites an earlier
                // one, so "load unload" leaves command as unload. Unrecognized arguments are
                // skipped without error.
                for (int i = 0; i < args.Length; ++i)
                {
                    // Only the option name is lowercased for matching; values are read from args
                    // directly, so names, passwords and secrets keep their case.
                    string arg = args[i].ToLowerInvariant();

                    // config is checked in its own if and the chain below starts at load; command
                    // already defaults to 0, so config only changes anything after an earlier load
                    // or unload.
                    if (arg == "config") command = (int)CommandLineEnum.config;
                    if (arg == "load") command = (int)CommandLineEnum.loadCert;
                    else if (arg == "unload") command = (int)CommandLineEnum.unloadCert;
                    else if (arg == "-mode")
                    {
                        // Passing i++ hands GetRequiredValue the option's own index and then moves
                        // i onto the value, which the loop's ++i steps past; for {config, -user,
                        // bob}, i=1 reads args[2]=bob and the next pass starts at 3.
                        string value = GetRequiredValue(args, i++, "-mode");
                        if (value.Equals("sandbox", StringComparison.OrdinalIgnoreCase)) apiMode = (int)ApiModeEnum.sandbox;
                        else apiMode = (int)ApiModeEnum.product;
                    }
                    else if (arg == "-user")
                    {
                        string value = GetRequiredValue(args, i++, "-user");
                        accountInfo.UserName = value;
                        accountInfo2.UserName = value;
                    }
                    else if (arg == "-pass")
                    {
                        string value = GetRequiredValue(args, i++, "-pass");
                        accountInfo.Password = value;
                        accountInfo2.Password = value;
                    }
                    else if (arg == "-totp")
                    {
                        string value = GetRequiredValue(args, i++, "-totp");
                        accountInfo.TOTPSecret = value;
                    }
                    else if (arg == "-secretcode")
                    {
                        string value = GetRequiredValue(args, i++, "-secretcode");
                        // Splits on every comma and uses the first two parts, so 123,ABC gives
                        // serial 123 and secret ABC; parts after the second are dropped.
                        var codePair = value.Split(',');
                        if (codePair.Length < 2 || String.IsNullOrWhiteSpace(codePair[0]) || String.IsNullOrWhiteSpace(codePair[1]))
                        {
                            throw new ArgumentException("Invalid -secretcode format. Expected: <serial>,<totpSecret>");
                        }
                        else
                        {
                            // Recreates the list if accountInfo2 was replaced, through its public
                            // setter, by an object whose Certificates is null.
                            EnsureCertificateList();
                            var cert = new CertificateTotpModel();
                            cert.CertSerial = codePair[0].Trim();
                            cert.TOTPSecret = codePair[1].Trim();
                            accountInfo2.Certificates.Add(cert);
                        }
                    }
                    else if (arg == "-key")
                    {
                        string value = GetRequiredValue(args, i++, "-key");
                        masterKeyFile = value;
                    }
                    else if (arg == "-r")
                    {
                        isOverwriteMasterKeyFile = true;
                    }
                    else if (arg == "-store")
                    {
                        // Here i is passed unincremented and advanced only after validation; a
                        // non-numeric value makes int.Parse throw, and the catch reports it like
                        // any other parse error.
                        storeType = int.Parse(GetRequiredValue(args, i, "-store"));
                        if (storeType != 0 && storeType != 1)
                            throw new ArgumentOutOfRangeException("-store", "Store type must be 0 (CurrentUser) or 1 (LocalMachine).");
                        i++; // consume the value, already handled by GetRequiredValue
                    }
                }

            }
            catch (Exception ex)
            {
                // The first exception stops parsing; its message goes to ParseError and the
                // console, and the remaining arguments are not read.
                ParseError = ex.Message;
                Console.WriteLine(ex.Message);
                hasError = true;
            }

            if (hasError)
            {
                DisplayHelp();
                return false;
            }

            // load and unload need no credentials or key file, so they succeed without the checks
            // below.
            if (command == (int)CommandLineEnum.loadCert || command == (int)CommandLineEnum.unloadCert)
            {
                return true;
            }

            // Each check only sets hasError, so every missing item is printed in one run before
            // the help text.
            if (String.IsNullOrEmpty(accountInfo.UserName))
            {
                Console.WriteLine("Missing account name in the command line");
                hasError = true;
            }

            if (String.IsNullOrEmpty(accountInfo.Password))
            {
                Console.WriteLine("Missing password in the command line");
                hasError = true;
            }

            if (String.IsNullOrEmpty(masterKeyFile))
            {
                Console.WriteLine("Missing path to store master key file in the command line");
                hasError = true;
            }
            else if (!isOverwriteMasterKeyFile && File.Exists(masterKeyFile))
            {
                // Without -r an existing file stops config; with -r the existence check is
                // skipped.
                Console.WriteLine("The master key file already exists: " + masterKeyFile + ". Use -r to overwrite it.");
                hasError = true;
            }

            if (hasError)
            {
                DisplayHelp();
            }
            return !hasError;
        }

        /// <summary>
        /// Make sure that CertificateTotpModel object list is initialized
        /// </summary>
        private void EnsureCertificateList()
        {
            if (accountInfo2 != null && accountInfo2.Certificates == null)
            {
                accountInfo2.Certificates = new List<CertificateTotpModel>();
            }
        }

        /// <summary>
        /// Safely gets a value from command line args, throwing a descriptive error if missing.
        /// </summary>
        private static string GetRequiredValue(string[] args, int index, string optionName)
        {
            // index is the option's position and its value must sit at index+1, so -user at index
            // 1 of a two-item array throws.
            if (index + 1 >= args.Length)
            {
                throw new ArgumentException($"Missing value for {optionName}");
            }
            return args[index + 1];
        }


        /// <summary>
        /// Prints the command line usage.
        /// </summary>
        public static void DisplayHelp()
        {
            // Printed on every path where Build returns false.
            Console.WriteLine();
            Console.WriteLine("Usage: eSignerCKATool.exe <command> [options]");
            Console.WriteLine();
            Console.WriteLine("\tValid commands");
            Console.WriteLine("\t\tconfig   --  Config account information.");
            Console.WriteLine("\t\t\tConfiguration option");
            Console.WriteLine("\t\t\t\t-mode <name>   Specify api mode. Value: \"product\" or \"sandbox\".");
            Console.WriteLine("\t\t\t\t               The default is the \"product\"");
            Console.WriteLine("\t\t\t\t-user <name>   eSigner Account name.");
            Console.WriteLine("\t\t\t\t-pass <string> eSigner Password.");
            Console.WriteLine("\t\t\t\t-totp <secret> TOTP secret, used for all certificates.");
            Console.WriteLine("\t\t\t\t-secretcode <serial>,<secret>");
            Console.WriteLine("\t\t\t\t               TOTP secret of one certificate. Repeat for each certificate.");
            Console.WriteLine("\t\t\t\t               Use instead of -totp.");
            Console.WriteLine("\t\t\t\t-key  <path>   Path to file store master key file.");
            Console.WriteLine("\t\t\t\t-r             Overwrite master key file. Required if the file already exists.");
            Console.WriteLine("\t\tload     --  Load certificate into windows store.");
            Console.WriteLine("\t\t\t\t-store <0|1>  0 = CurrentUser, 1 = LocalMachine.");
            Console.WriteLine("\t\tunload   --  Unload certificate from windows store.");
            Console.WriteLine("\t\t\t\t-store <0|1>  0 = CurrentUser, 1 = LocalMachine.");
            Console.WriteLine();
        }

    }
}
