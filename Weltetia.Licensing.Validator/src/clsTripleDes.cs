using System;
using System.Security.Cryptography;
using System.Text;

namespace Weltetia.Licensing.Validator
{
    /// <summary>
    /// Triple DES decryption of a key's decoded text. The key text is hashed with MD5 into the
    /// Triple DES key; text and result are code page 1252 strings, as the validators use them.
    /// Whatever does not decrypt ends in InvalidKeyException.
    /// </summary>
    class clsTripleDes
    {
        /// <summary>Every key version decrypts the same way.</summary>
        public clsTripleDes(LicenseVersion.eLicenseVersion version)
        {
        }

        public string DecryptString(string data, string key)
        {
            Encoding encoding = Encoding.GetEncoding(1252);
            try
            {
                using (MD5 md5 = MD5.Create())
                using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
                {
                    des.Key = md5.ComputeHash(encoding.GetBytes(key ?? string.Empty));
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.PKCS7;
                    byte[] input = encoding.GetBytes(data ?? string.Empty);
                    using (ICryptoTransform decryptor = des.CreateDecryptor())
                    {
                        return encoding.GetString(decryptor.TransformFinalBlock(input, 0, input.Length));
                    }
                }
            }
            catch (CryptographicException)
            {
                throw new InvalidKeyException("Invalid key");
            }
            catch (ArgumentException)
            {
                throw new InvalidKeyException("Invalid key");
            }
        }
    }
}
