/*
 * Appends timestamped lines to a per-process log file in a folder under the user's
 * application-data directory. Each write rebuilds the file name from the current day-month-year
 * and the process id, so a new file starts when the date changes. Each line holds the local time,
 * a bracketed tag (Info, Error or a caller's name) and the text, separated by tabs. Write catches
 * every exception, so a failed write is dropped silently.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace eSignerCSP.UI.Utils
{
    public class LOG
    {
        
        private const string LOG_FOLDER = @"\eSignerCKA\KSP";
        static string pathLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + LOG_FOLDER;
        private static int nProcessID = Process.GetCurrentProcess().Id;
        static string pathLogFile => Path.Combine(pathLogFolder, DateTime.Now.ToString("dd-MM-yyyy_") + nProcessID.ToString() + ".log");
                
        public static void Error(Exception ex)
        {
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

                var message = DateTime.Now.ToString() + "\t["+ funcName + "]\t" + log;

                File.AppendAllText(pathLogFile, message + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
