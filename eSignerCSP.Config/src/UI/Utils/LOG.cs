/*
 * Appends lines tagged Info or Error, each with a timestamp, to a daily file under
 * AppData\eSignerCKA\KSP. The file is named by day-month-year, and the folder is created on first
 * write.
 */
using System;
using System.IO;

namespace eSignerCSP.UI.Utils
{
    public class LOG
    {
        private const string LOG_FOLDER = "\\eSignerCKA\\KSP";

        private static string pathLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + LOG_FOLDER;
        /// <summary>
        /// The path is recomputed on every write, so entries after midnight go to the next day's
        /// file.
        /// </summary>
        private static string pathLogFile => Path.Combine(pathLogFolder, DateTime.Now.ToString("dd-MM-yyyy") + ".log");

        public static void Error(Exception ex)
        {
            // Only the exception message is logged, without the stack trace.
            Write("Error", ex.Message);
        }

        public static void Error(string log)
        {
            Write("Error", log);
        }

        public static void Write(string log)
        {
            Write("Info", log);
        }

        public static void Write(string funcName, string log)
        {
            try
            {
                if (!Directory.Exists(pathLogFolder))
                {
                    Directory.CreateDirectory(pathLogFolder);
                }

                var text = DateTime.Now.ToString() + "\t[" + funcName + "]\t" + log;
                System.IO.File.AppendAllText(pathLogFile, text + Environment.NewLine);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                // ReadKey would throw on redirected input, so the pause happens only on an
                // interactive console and blocks until a key is pressed.
                if (!System.Console.IsInputRedirected) System.Console.ReadKey();
            }
        }
    }
}
