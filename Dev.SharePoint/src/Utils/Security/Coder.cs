using System;
using System.Text;
using System.Security.Cryptography;

namespace Dev.SharePoint.Utils.Security
{
    public static class Coder
    {
        private const string PREFIX = "HASH_PREFIX_PLACEHOLDER";

        /// <summary>
        /// Computes the Hash value for the input text.
        /// </summary>
        /// <returns>Hex string of the hash value</returns>
        public static string ComputeHash(string plainText)
        {
            plainText = String.Format("{0}{1}", PREFIX, plainText);
            MD5 md5 = MD5.Create();
        	byte[] data = System.Text.Encoding.ASCII.GetBytes(plainText);
            byte[] hash = md5.ComputeHash(data);
						string hexString = String.Empty;
						foreach(byte x in hash)
						{
						     hexString += x.ToString("x2");
						}
 						return hexString;
        }

        /// <summary>
        /// Verifies a text against an Hash value using a default Hash Algorithm.
        /// </summary>
        /// <returns>True if the Hash value of the text matches the Hash value</returns>
        public static bool VerifyHash(string plainText,string hashValue)
        {
            // Hash the input.
            string currentValue = ComputeHash(plainText);

            return (hashValue == currentValue);
        }
    }
}
