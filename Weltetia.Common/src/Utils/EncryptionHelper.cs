using System.Security.Cryptography;
using System.Text;

namespace Weltetia.Common.Utils
{
    public static class EncryptionHelper
    {
        /// <summary>
        /// The MD5 hash of the text's UTF-8 bytes as 32 lower-case hex digits.
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hash = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(input)))
                {
                    hash.Append(b.ToString("x2"));
                }
                return hash.ToString();
            }
        }
    }
}
