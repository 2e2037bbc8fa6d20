/*
 * Hashes a string's UTF-8 bytes with MD5 and returns the digest as lowercase hex text, which the
 * validator uses to build its key checksums. Any exception, including one from a null input,
 * returns the string "0" instead of a hash.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Weltetia.Licensing.Validator
{
    class clsMD5
    {
        public string CreateMD5String(string input)
        {
            try
            {
                // Use input string to calculate MD5 hash
                    MD5 md5 = System.Security.Cryptography.MD5.Create();
                    byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                    byte[] hash = md5.ComputeHash(inputBytes);

                    // Convert the byte array to hexadecimal string
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++)
                    {
                        // The "x2" format pads each byte to two digits, so the 16-byte digest
                        // always gives 32 characters.
                        sb.Append(hash[i].ToString("x2"));
                    }
                    return sb.ToString();
            }
            catch(Exception ex)
            {
                ex.ToString();

                return "0";
            }
        }

    }
}
