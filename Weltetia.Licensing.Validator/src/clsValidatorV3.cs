/*
 * Decodes a product key by trying the newest key format first and falling back to older ones, and
 * returns either a ParseKey or a delimited name=value string; it also hashes a key into a short
 * surrender code. ValidateKey drives the fallback chain. ValidateUsingAllVersion rebuilds the
 * shared clsValidatorCommon for one format and tries the stored GUID, then the static one.
 * ValidateData slices the decoded text into fields. The GUID in use lives in temp_guid and
 * cValidator.s_Guid, and AttachGUID rewrites both on every attempt, so the order of attempts
 * decides which GUID each pass sees and what the next call starts with. Only InvalidKeyException
 * triggers a fallback, and the last failure reaches the caller.
 */
using System;
using System.Text;
using System.Security.Cryptography;
namespace Weltetia.Licensing.Validator
{
    /// <summary>
    /// LicenseValidator.ValidatorV3
    /// Provides the necessary methods to validate a license key for Workflow Analyzer server.
    /// </summary>
    /// <remarks>
    /// This version of the license key validator is backwards compatible with our V1 and V2 keys.
    /// If your product still supports V1/V2 product keys and would like to switch to V3 - this is
    /// the version of the validator you need to be using.
    /// </remarks>
    [KeyVersion(Version = "3.0.0.0")]
    public class clsValidatorV3 : IDisposable
    {
        #region Fields/Members

        /// <summary>
        /// Static GUID specific to licensing
        /// </summary>
        private const string static_id = "{E304460A-06EF-4B64-B5C0-BF737730A0FD}";

        #region ServerID
        /// <summary>
        /// This is the organization GUID originally passed in - used for V1/V2
        /// </summary>
        private Guid? old_org_guid;

        /// <summary>
        /// This is the GUID used for the next pass through the validator.
        /// Set whenever a GUID is attached; the static licensing GUID is used when none was passed in.
        /// </summary>
        private Guid? temp_guid;
        #endregion

        #region ValidatorCommon
        /// <summary>
        /// ValidatorCommon - class holds the majority of the encoding/decoding and validation logic
        /// </summary>
        private clsValidatorCommon cValidator = new clsValidatorCommon(LicenseVersion.eLicenseVersion.KeyGenV3);
        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Init's the class.  Sets the global ServerID GUID.  Must pass a ServerID GUID in -
        /// however, the GUID can be null if you want to use the default one to the licensing validator.
        /// If you want to override the default, you pass an argument here.
        /// </summary>
        /// <param name="ServerID">GUID used for validating keys</param>
        public clsValidatorV3(Guid? ServerID)
        {
            // A null ServerID leaves old_org_guid unset, so later fallbacks never restore a caller
            // GUID and every pass uses the static one.
            if (ServerID.HasValue)
            {
                old_org_guid = ServerID;
            }
            // AttachGUID turns a null into the static GUID, so temp_guid always holds a value once
            // construction ends.
            AttachGUID(ServerID);

        }

        /// <summary>
        /// Class destructor - in case a call isn't made to Dispose.
        /// </summary>
        ~clsValidatorV3()
        {
            Dispose();
        }
        #endregion

        #region Destructor
        /// <summary>
        /// Releases the validator held by this class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed validator reference is dropped, so a call with disposing set to false
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                cValidator = null;
            }
        }

        #endregion

        #region Validate V3 Key

        /// <summary>
        /// Overloaded function.  Will return a license object type from the key passed in.
        /// Supports V1,V2 and V3 licenses.
        /// </summary>
        /// <param name="Key">A valid Product Key</param>
        /// <returns>License object type</returns>
        /// <exception cref="InvalidKeyException">An invalid Product Key was entered</exception>
        public ParseKey ValidateKey(String Key)
        {
            ParseKey PK = null;
            try
            {
                // First pass is the V3 format with whatever temp_guid holds. That is the
                // constructor GUID on a fresh instance, but it may be the static GUID after an
                // earlier call, because ValidateUsingAllVersion rewrites temp_guid.
                PK = (ParseKey)ValidateUsingAllVersion(Key, "", temp_guid, LicenseVersion.eLicenseVersion.KeyGenV3, true);
            }
            catch (InvalidKeyException)
            {
                //first failure
                try
                {
                    // The failed V3 pass left temp_guid set to the static GUID through its
                    // fallback, so the caller's GUID is restored here before the V2 pass.
                    if (old_org_guid.HasValue)
                    {
                        temp_guid = old_org_guid;
                    }
                    PK = (ParseKey)ValidateUsingAllVersion(Key, "", temp_guid, LicenseVersion.eLicenseVersion.KeyGenV2, true);
                }
                catch (InvalidKeyException)
                {
                    //second failure
                    PK = (ParseKey)ValidateUsingAllVersion(Key, "", null, LicenseVersion.eLicenseVersion.KeyGenV1, true);
                }
            }
            // Reached only if some pass succeeded; an InvalidKeyException from the V1 pass is not
            // caught and propagates to the caller.
            return PK;
        }

        /// <summary>
        /// Overloaded function for backwards compatibility (delimited string return)
        /// Will return a delimited license string type from the key passed in.
        /// Supports V1,V2 and V3 licenses.
        /// </summary>
        /// <param name="Key">A valid Product Key</param>
        /// <param name="delimiter">Delimiter string character to use</param>
        /// <returns>Delimited license string type</returns>
        /// <exception cref="InvalidKeyException">An invalid Product Key was entered</exception>
        public String ValidateKey(String Key, String delimiter)
        {
            String S = String.Empty;
            try
            {
                // Runs the same V3, V2, V1 chain as the ParseKey overload; a non-empty delimiter
                // makes ValidateData build the name=value string that is cast here.
                S = (String)ValidateUsingAllVersion(Key, delimiter, temp_guid, LicenseVersion.eLicenseVersion.KeyGenV3, false);
            }
            catch (InvalidKeyException)
            {
                //first failure
                try
                {
                    if (old_org_guid.HasValue)
                    {
                        temp_guid = old_org_guid;
                    }
                    S = (String)ValidateUsingAllVersion(Key, delimiter, temp_guid, LicenseVersion.eLicenseVersion.KeyGenV2, false);
                }
                catch (InvalidKeyException)
                {
                    //second failure
                    S = (String)ValidateUsingAllVersion(Key, delimiter, null, LicenseVersion.eLicenseVersion.KeyGenV1, false);
                }
            }
            return S;
        }
        #endregion

        /// <summary>
        /// Derives the surrender key from the product key.
        /// </summary>
        /// <param name="ProductKey"></param>
        /// <returns></returns>
        public String GetSurrenderKey(String ProductKey)
        {
            // Output alphabet where indexes 0-35 map to digits then letters. Each index used below
            // is the digit sum of a number no larger than 255, so it never exceeds 19.
            String[] arString = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };

            byte[] bKeyBytes;

            String sByteString = "";

            String Surrender = "";

            // The key serves as both password and salt, so the same key always yields the same
            // code. Rfc2898DeriveBytes throws ArgumentException for a salt under 8 bytes, so keys
            // shorter than 8 ASCII characters fail here, and a null key throws.
            Rfc2898DeriveBytes DK = new Rfc2898DeriveBytes(ProductKey, Encoding.ASCII.GetBytes(ProductKey));

            // Ten derived bytes give a ten-character surrender code.
            bKeyBytes = DK.GetBytes(10);

            foreach (byte b in bKeyBytes)
            {
                // The leading comma makes the first split element empty, which the loop below
                // skips.
                sByteString += "," + b;
            }

            String[] arBytes = sByteString.Split(',');

            int i1 = 0;

            int i2 = 0;

            int iDivisor = 10;

            foreach (String s1 in arBytes)
            {
                if (s1 != "")
                {
                    // Each byte is reduced modulo 10 when the previous digit sum was zero, which
                    // is always so for the first byte, and otherwise modulo the square of that
                    // sum, chaining each character to the one before. Example: bytes 200, 77, 130
                    // give 200%10=0 with sum 0, then 77%10=7 with sum 7, then 130%49=32 with sum
                    // 5, so the code starts "075".
                    i1 = Convert.ToInt32(s1) % ((i2 == 0) ? iDivisor : i2 * i2);
                    i2 = 0;
                    // Sums the decimal digits of i1; that sum is both the alphabet index and the
                    // base of the next divisor.
                    for (int i = 0; i < i1.ToString().Length; i++)
                    {
                        i2 += Convert.ToInt32(i1.ToString().Substring(i, 1));
                    }

                    Surrender += arString[i2];
                }
            }

            return Surrender;
        }

        #region Protected/Private Members

        #region Setup Guid

        /// <summary>
        /// Always takes the guid passed in and formats it to be used.  Creates the GUID if one wasn't passed in.
        /// </summary>
        /// <param name="ServerID">Nullable Guid passed in from constructor</param>
        private void AttachGUID(Guid? ServerID)
        {
            // Null selects the static licensing GUID.
            if (!ServerID.HasValue)
            {
                ServerID = new Guid(static_id);
            }
            // temp_guid is overwritten on every call, which is how the fallback in
            // ValidateUsingAllVersion leaves the static GUID behind for the next pass.
            temp_guid = ServerID;

            // Format "N" gives the 32 hex digits without hyphens or braces. The text is written
            // onto the current cValidator, so this must run after that instance is created.
            cValidator.s_Guid = ServerID.Value.ToString("N").ToLower();
            if (cValidator.s_Guid.IndexOf('-') > -1)
            {
                cValidator.s_Guid = cValidator.s_Guid.Replace("-", String.Empty);
                cValidator.s_Guid = cValidator.s_Guid.Replace("{", String.Empty);
                cValidator.s_Guid = cValidator.s_Guid.Replace("}", String.Empty);
            }
        }
        #endregion

        #region ValidateUsingAllVersion

        /// <summary>
        /// Calls ValidateData for the given key version, first with the GUID passed in
        /// and, if that fails, with the default licensing GUID.
        /// </summary>
        /// <param name="Key">Product key to validate</param>
        /// <param name="delimiter">Delimiter for parsing the return string</param>
        /// <param name="ServerID">Guid used for validating the key</param>
        /// <param name="vVersion">Version of key to validate</param>
        /// <param name="returnAsObject">Whether or not to return a string or ParseKey object</param>
        /// <returns>ParseKey object or string instance</returns>
        /// <exception cref="InvalidKeyException">If an error when parsing key occured</exception>
        private Object ValidateUsingAllVersion(String Key, String delimiter, Guid? ServerID, LicenseVersion.eLicenseVersion vVersion, Boolean returnAsObject)
        {
            Object cReturn = null;
            try
            {
                // A fresh clsValidatorCommon is built for each attempt so its version matches the
                // pass; AttachGUID must follow because it writes into the new instance.
                cValidator = new clsValidatorCommon(vVersion);
                AttachGUID(ServerID);
                cReturn = ValidateData(Key, delimiter, vVersion, returnAsObject);
            }
            catch (InvalidKeyException)
            {
                //first failure
                cValidator = new clsValidatorCommon(vVersion);
                // The second try uses the static GUID, so when ServerID was already null both
                // tries are identical. A second InvalidKeyException propagates to ValidateKey,
                // which moves on to the next older format.
                AttachGUID(null); //caught an exception try the normal session guid - out dated key probably
                cReturn = ValidateData(Key, delimiter, vVersion, returnAsObject);
            }
            return cReturn;
        }
        #endregion

        #region Secure License Validator

        /// <summary>
        /// Returns a string or object that represents the Product key passed in.
        /// </summary>
        /// <param name="Key">Key to return data from</param>
        /// <param name="delimiter">Used for parsing</param>
        /// <param name="vVersion">Version of key passed in</param>
        /// <param name="returnAsObject">Whether or not to return a String or ParseKey object</param>
        /// <returns>String or ParseKey object</returns>
        private Object ValidateData(String Key, String delimiter, LicenseVersion.eLicenseVersion vVersion, Boolean returnAsObject)
        {
            // Stays an empty string if vVersion matches no case.
            Object oReturn = String.Empty;
            String KeyInfo = String.Empty;

            switch (vVersion)
            {
                case LicenseVersion.eLicenseVersion.KeyGenV2:
                case LicenseVersion.eLicenseVersion.KeyGenV1: //same exact stuff as V2
                    // Decoded layout for V1 and V2: character 0 is server type, 1 is licensed
                    // mode, 2 is product type, and 3-5 are review periods.
                    KeyInfo = cValidator.DecodeKey(Key); //did not throw an exception - key has been parsed correctly

                    if (!String.IsNullOrEmpty(delimiter))
                    {
                        oReturn = "ServerType=" + cValidator.HexToLong(KeyInfo.Substring(0, 1));
                        oReturn = oReturn + delimiter + "LicensedMode=" + cValidator.HexToLong(KeyInfo.Substring(1, 1));
                        oReturn = oReturn + delimiter + "ProductType=" + cValidator.HexToLong(KeyInfo.Substring(2, 1));
                        // Review periods are copied as the raw three characters, whereas the
                        // object path parses them with Convert.ToInt32, which throws
                        // FormatException on non-digits.
                        oReturn = oReturn + delimiter + "ReviewPeriods=" + KeyInfo.Substring(3, 3);

                    }
                    else
                    {
                        // ParseKey takes the fields in reverse key order: product type, licensed
                        // mode, server type, then review periods and version.
                        oReturn = new ParseKey(cValidator.HexToLong(KeyInfo.Substring(2, 1)),
                                 cValidator.HexToLong(KeyInfo.Substring(1, 1)),
                                 cValidator.HexToLong(KeyInfo.Substring(0, 1)),
                                 Convert.ToInt32(KeyInfo.Substring(3, 3)),
                                 cValidator.KeyVersion);
                    }
                    break;

                case LicenseVersion.eLicenseVersion.KeyGenV3:
                    KeyInfo = cValidator.DecodeKey(Key); //did not throw an exception - key has been parsed correctly

                    // V3 extends the same layout with month at 6-7, day at 8-9, year at 10-13 and
                    // WFE count at 14-15, so the decoded text must be at least 16 characters or
                    // Substring throws.
                    Int32 month = cValidator.HexToLong(KeyInfo.Substring(6, 2));
                    Int32 day = cValidator.HexToLong(KeyInfo.Substring(8, 2));
                    Int32 year = cValidator.HexToLong(KeyInfo.Substring(10, 4));
                    Int32 wfe_count = cValidator.HexToLong(KeyInfo.Substring(14, 2));
                    // DateTime throws ArgumentOutOfRangeException for an impossible date; that is
                    // not an InvalidKeyException, so no fallback catches it and it reaches the
                    // caller.
                    DateTime IssueDate = new DateTime(year, month, day);

                    if (!String.IsNullOrEmpty(delimiter))
                    {
                        oReturn = "ServerType=" + cValidator.HexToLong(KeyInfo.Substring(0, 1));
                        oReturn = oReturn + delimiter + "LicensedMode=" + cValidator.HexToLong(KeyInfo.Substring(1, 1));
                        oReturn = oReturn + delimiter + "ProductType=" + cValidator.HexToLong(KeyInfo.Substring(2, 1));
                        oReturn = oReturn + delimiter + "ReviewPeriods=" + KeyInfo.Substring(3, 3);
                        // ToShortDateString follows the current culture, so the IssueDate text
                        // differs between machines.
                        oReturn = oReturn + delimiter + "IssueDate=" + IssueDate.ToShortDateString();
                        oReturn = oReturn + delimiter + "WFECount=" + wfe_count.ToString();
                    }
                    else
                    {
                        oReturn = new ParseKey(cValidator.HexToLong(KeyInfo.Substring(2, 1)),
                                                 cValidator.HexToLong(KeyInfo.Substring(1, 1)),
                                                 cValidator.HexToLong(KeyInfo.Substring(0, 1)),
                                                 Convert.ToInt32(KeyInfo.Substring(3, 3)),
                                                 cValidator.KeyVersion,
                                                 wfe_count,
                                                 IssueDate);
                    }
                    
                    break;
            }

            return oReturn;
        }
        #endregion

        #endregion
    }
}
