/*
 * Provides file helpers that catch their own exceptions: readers return null, writers return
 * false, and deletion only logs. The readers check for an empty path and a missing file inside
 * their own try, so those cases also end as a null result. CertUtil uses these helpers to write
 * certificate files and to clear the certificate folder.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace eSignerCSP.UI.Utils
{
    public class FileUtils
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns the whole file as bytes, or null for an empty path, a missing file or a read
        /// error. Nothing is logged on failure.
        /// </summary>
        public static byte[] ReadFileToByte(string filePath)
        {

            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentNullException("File name is null");
                }
                if (!File.Exists(filePath))
                {
                    throw new NullReferenceException("File not found. check file name.");
                }
                return File.ReadAllBytes(filePath);
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Joins the lines with no separator, so a file holding "a", a newline and "b" comes back
        /// as "ab". FileShare.ReadWrite lets it read a file that another process holds open for
        /// writing. Returns null and logs on any failure.
        /// </summary>
        public static string ReadFileToString(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentNullException("File name is null");
                }
                if (!File.Exists(filePath))
                {
                    throw new NullReferenceException("File not found. check file name.");
                }
                using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (BufferedStream bs = new BufferedStream(fs))
                using (StreamReader sr = new StreamReader(bs))
                {
                    var result = new StringBuilder();
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        result.Append(line);
                    }

                    return result.ToString();
                }

            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Creates or overwrites the file with the text. Returns true only if WriteAllText
        /// completed.
        /// </summary>
        public static bool WriteFile(string data, string filePath)
        {
            bool isSucess = false;
            try
            {
                File.WriteAllText(filePath, data);
                isSucess = true;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            return isSucess;
        }

        /// <summary>
        /// Refuses null or zero-length data (returns false and creates no file). FileMode.Create
        /// truncates any existing file.
        /// </summary>
        public static bool WriteFileFromByte(byte[] data, string filePath)
        {
            bool isSucess = false;
            try
            {
                if(data == null || data.Length == 0)
                {
                    throw new ArgumentNullException("Data null");
                }
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    BinaryWriter bw = new BinaryWriter(fs);
                    bw.Write(data);
                    // Pushes the writer's buffered bytes into the stream before the using block
                    // disposes it.
                    bw.Flush();
                    isSucess = true;
                }
            }
            catch(Exception ex)
            {
                _log.Error(ex);
            }
            return isSucess;
        }

        /// <summary>
        /// Empties the directory without removing it: files first, then each subdirectory
        /// recursively. The first failure stops the work and is logged, and items already deleted
        /// stay deleted. A missing directory makes GetFiles throw, which is also only logged.
        /// </summary>
        public static void DeleteAllFiles(string path)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);

                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    dir.Delete(true);
                }
            }
            catch(Exception ex)
            {
                _log.Error(ex);
            }
        }
    }
}
