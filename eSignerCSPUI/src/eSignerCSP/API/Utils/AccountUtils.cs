using eSignerCSP.API.Common;
using eSignerCSP.UI.Utils;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace eSignerCSP.API.Utils
{
    /// <summary>
    /// The master key is 32 random bytes, base64 in a file that the user chooses. The account is
    /// saved as JSON encrypted with AES under it, the IV in front.
    /// </summary>
    public class AccountUtils
    {
        public static bool CreateMasterKey(string masterKeyFile)
        {
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }
            return FileUtils.WriteFile(Convert.ToBase64String(key), masterKeyFile);
        }

        public static bool SaveAccount(AccountInfo2 account, string masterKeyFile)
        {
            try
            {
                using (var aes = CreateAes(masterKeyFile))
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(account));
                    Directory.CreateDirectory(CSCConstant.APP_FOLDER);
                    return FileUtils.WriteFileFromByte(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray(), CSCConstant.ACCOUNT_FILE);
                }
            }
            catch (Exception e)
            {
                LOG.Error("Can not save the account. err: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns null when there is no account or no key, or the key is not the one it was saved
        /// under.
        /// </summary>
        public static AccountInfo2 LoadAccount(string masterKeyFile)
        {
            try
            {
                var data = File.ReadAllBytes(CSCConstant.ACCOUNT_FILE);
                using (var aes = CreateAes(masterKeyFile))
                {
                    aes.IV = data.Take(16).ToArray();
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        return JsonConvert.DeserializeObject<AccountInfo2>(Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16)));
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Can not read the account. err: " + e.Message);
            }
            return null;
        }

        private static Aes CreateAes(string masterKeyFile)
        {
            var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(FileUtils.ReadFileToString(masterKeyFile));
            return aes;
        }
    }
}
