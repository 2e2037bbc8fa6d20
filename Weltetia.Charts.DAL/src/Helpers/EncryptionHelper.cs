/*
 * Encrypts strings with TripleDES under a fixed key stored in a static field and returns Base64
 * text, and Decrypt reverses this. Both methods build the key the same way, so a value only
 * decrypts with the same useHashing flag it was encrypted with. Null or empty input is returned
 * unchanged.
 */
namespace Weltetia.Charts.DAL.Helpers
{
    using System;
    using System.Text;
    using System.Security.Cryptography;

    public static class EncryptionHelper
    {
        private static readonly string encryptionKey;

        static EncryptionHelper()
        {
            encryptionKey = "PLACEHOLDER_KEY_24_CHARS";
        }

        public static string Encrypt(string toEncrypt, bool useHashing = false)
        {
            if (!string.IsNullOrEmpty(toEncrypt))
            {
                byte[] keyArray;
                byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);

                if (useHashing)
                {
                    MD5CryptoServiceProvider objMD5 = new MD5CryptoServiceProvider();
                    // MD5 always yields 16 bytes, a key length TripleDES accepts whatever the key
                    // string's length.
                    keyArray = objMD5.ComputeHash(UTF8Encoding.UTF8.GetBytes(encryptionKey));
                    objMD5.Clear();
                }
                else
                {
                    // The raw UTF-8 bytes become the key, so they must come to a length TripleDES
                    // accepts, 16 or 24 bytes.
                    keyArray = UTF8Encoding.UTF8.GetBytes(encryptionKey);
                }

                // ECB uses no IV, so equal inputs give equal output. PKCS7 pads to 8-byte blocks,
                // for example 5 bytes become 8 and 8 bytes become 16.
                TripleDESCryptoServiceProvider objTdes = new TripleDESCryptoServiceProvider() { Key = keyArray, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
                byte[] encryptArray = objTdes.CreateEncryptor().TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                objTdes.Clear();
                toEncrypt = Convert.ToBase64String(encryptArray, 0, encryptArray.Length);
            }
            return toEncrypt;
        }

        public static string Decrypt(string cipherString, bool useHashing = false)
        {
            if (!string.IsNullOrEmpty(cipherString))
            {
                byte[] keyArray;
                // Base64 never contains spaces, so each space is read back as a '+' that URL form
                // decoding may have turned into a space.
                byte[] toEncryptArray = Convert.FromBase64String(cipherString.Replace(' ', '+'));

                if (useHashing)
                {
                    MD5CryptoServiceProvider objMD5 = new MD5CryptoServiceProvider();
                    keyArray = objMD5.ComputeHash(UTF8Encoding.UTF8.GetBytes(encryptionKey));
                    objMD5.Clear();
                }
                else
                {
                    keyArray = UTF8Encoding.UTF8.GetBytes(encryptionKey);
                }

                TripleDESCryptoServiceProvider objTdes = new TripleDESCryptoServiceProvider() { Key = keyArray, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
                // A wrong key or flag usually throws CryptographicException here when the padding
                // check fails.
                byte[] decryptArray = objTdes.CreateDecryptor().TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                objTdes.Clear();
                cipherString = UTF8Encoding.UTF8.GetString(decryptArray);
            }
            return cipherString;
        }
    }
}
