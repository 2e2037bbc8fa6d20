/*
 * Decodes second-format keys tied to a server id, returning either a ParseKey or delimited text,
 * and derives surrender codes. The constructor attaches the caller's id, or static_id for null, to
 * the single KeyGenV2 helper. Each ValidateKey overload decodes with that helper, and on
 * InvalidKeyException switches to static_id and decodes once more. The switch stays on the
 * instance, so later calls decode with static_id from the start.
 */
using Weltetia.Licensing.Validator.Core;
using Weltetia.Licensing.Validator.Core.License;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Weltetia.Licensing.Validator
{
    /// <summary>
    /// Parses the License Keys generated after KeyGen v2.
    /// </summary>
    [KeyVersion(Version = "2.0.0.0")]
    public class clsValidatorV2 : IDisposable
    {
        /// <summary>
        /// Server id used when null is given or after a failed decode.
        /// </summary>
        const string static_id = "{E304460A-06EF-4B64-B5C0-BF737730A0FD}";
        clsValidatorCommon cValidator = new clsValidatorCommon(LicenseVersion.eLicenseVersion.KeyGenV2);


        #region V2

        /// <summary>
        /// Parses a License Key based on KeyGen v2.
        /// </summary>
        /// <param name="ServerID">SYSTEM.GUID | Pass <value>null</value> to restore to default</param>
        public clsValidatorV2(Guid? ServerID)
        {
            AttachGUID(ServerID);
        }

        ~clsValidatorV2()
        {
            Dispose();
        }

        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                cValidator = null;
            }
        }

        #region Public

        /// <summary>
        /// Parses a License Key.
        /// </summary>
        /// <param name="Key">License Key</param>
        public ParseKey ValidateKey(String Key)
        {
            String decodedKey = String.Empty;
            ParseKey returnValue = null;
            try
            {
                decodedKey = cValidator.DecodeKey(Key);
                // ParseKey takes product, license and server type in reverse of their string order
                // (characters 2, 1, 0); characters 3-5 become the review period count.
                returnValue = new ParseKey(cValidator.HexToLong(decodedKey.Substring(2, 1)), cValidator.HexToLong(decodedKey.Substring(1, 1)), cValidator.HexToLong(decodedKey.Substring(0, 1)), Convert.ToInt32(decodedKey.Substring(3, 3)), cValidator.KeyVersion);
            }
            catch (InvalidKeyException)
            {
                // Switches the helper to static_id for good; a second InvalidKeyException, or any
                // other exception, reaches the caller.
                AttachGUID(null);
                decodedKey = cValidator.DecodeKey(Key);
                returnValue = new ParseKey(cValidator.HexToLong(decodedKey.Substring(2, 1)), cValidator.HexToLong(decodedKey.Substring(1, 1)), cValidator.HexToLong(decodedKey.Substring(0, 1)), Convert.ToInt32(decodedKey.Substring(3, 3)), cValidator.KeyVersion);
            }

            return returnValue;
        }

        /// <summary>
        /// Parses a License Key.
        /// </summary>
        /// <param name="Key">License Key</param>
        /// <param name="delimiter">Delimiter to split to string</param>
        public String ValidateKey(String Key, String delimiter)
        {
            String returnValue = String.Empty;
            String decodedKey = String.Empty;
            try
            {
                decodedKey = cValidator.DecodeKey(Key);

                // Same layout as the object path; review periods stay as the raw three characters,
                // so "030" prints as 030.
                returnValue = "ServerType=" + cValidator.HexToLong(decodedKey.Substring(0, 1));
                returnValue += delimiter + "LicensedMode=" + cValidator.HexToLong(decodedKey.Substring(1, 1));
                returnValue += delimiter + "ProductType=" + cValidator.HexToLong(decodedKey.Substring(2, 1));
                returnValue += delimiter + "ReviewPeriods=" + decodedKey.Substring(3, 3);
            }
            catch (InvalidKeyException)
            {
                // Same permanent switch to static_id as in the overload above.
                AttachGUID(null);
                decodedKey = cValidator.DecodeKey(Key);

                returnValue = "ServerType=" + cValidator.HexToLong(decodedKey.Substring(0, 1));
                returnValue += delimiter + "LicensedMode=" + cValidator.HexToLong(decodedKey.Substring(1, 1));
                returnValue += delimiter + "ProductType=" + cValidator.HexToLong(decodedKey.Substring(2, 1));
                returnValue += delimiter + "ReviewPeriods=" + decodedKey.Substring(3, 3);
            }


            return returnValue;
        }

        /// <summary>
        /// Same derivation as in clsValidator: ten PBKDF2 bytes from the key as password and salt
        /// (at least eight bytes are needed). Each byte is reduced modulo the previous digit sum
        /// squared, or 10, and mapped to one of the first twenty Base36 characters.
        /// </summary>
        public String GetSurrenderKey(String ProductKey)
        {
            string[] Base36 = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };

            String prkCode = String.Empty;
            String playCode = String.Empty;
            int execseed = 0;
            int calcseed = 0;
            int mlpower = 10;

            Rfc2898DeriveBytes rb = new Rfc2898DeriveBytes(ProductKey, Encoding.ASCII.GetBytes(ProductKey));

            foreach (var item in rb.GetBytes(mlpower))
            {
                prkCode = prkCode + "," + item.ToString();
            }

            string[] prkCodeArray = prkCode.Split(',');

            foreach (var item in prkCodeArray)
            {
                if (String.IsNullOrEmpty(item))
                {
                    continue;
                }
                // Example: bytes 37 then 200 give 37 % 10 = 7 -> '7', then 200 % 49 = 4 -> '4'.
                execseed = Convert.ToInt32(item) % (calcseed == 0 ? mlpower : calcseed * calcseed);
                calcseed = 0;

                for (int i = 0; i < execseed.ToString().Length; i++)
                {
                    calcseed += Convert.ToInt32(execseed.ToString().Substring(i, 1));
                }
                playCode += Base36[calcseed];
            }

            return playCode;
        }

        #endregion

        #region Private

        /// <summary>
        /// Null selects static_id. The id is set on the helper's s_Guid as 32 lowercase hex digits
        /// before DecodeKey runs.
        /// </summary>
        private void AttachGUID(Guid? ServerID)
        {
            if (!ServerID.HasValue)
            {
                ServerID = new Guid(static_id);
            }
            cValidator.s_Guid = ServerID.Value.ToString("N").ToLower();

            if (cValidator.s_Guid.IndexOf('-') > -1)
            {
                cValidator.s_Guid = cValidator.s_Guid.Replace("-", String.Empty);
                cValidator.s_Guid = cValidator.s_Guid.Replace("{", String.Empty);
                cValidator.s_Guid = cValidator.s_Guid.Replace("}", String.Empty);
            }
        }
        #endregion

        #endregion
    }
}
