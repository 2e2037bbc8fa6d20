/*
 * Decodes a license key by trying key formats from newest to oldest, and returns either parsed key
 * objects or a delimited text summary. Both ValidateKey overloads try V4, V3, V2 and V1 in that
 * order, and move on only when an attempt throws InvalidKeyException. For each attempt,
 * ValidateUsingAllVersion builds a fresh clsValidatorCommon, sets its server id through
 * AttachGUID, retries once with static_id, and then hands off to ValidateData, which slices the
 * decoded string by that format's layout. The caller's id is kept in old_org_guid while temp_guid
 * tracks the id last attached, so each fallback step can restore the caller's id. GetSurrenderKey
 * stands apart and derives a short code from a product key alone.
 */
using Weltetia.Licensing.Validator.Core;
using Weltetia.Licensing.Validator.Core.License;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Weltetia.Licensing.Validator
{
    /// <summary>
    /// Universal class to Parse KeyV4 or later.
    /// </summary>
    [KeyVersion(Version = "4.0.0.0")]
    public class clsValidator : IDisposable
    {
        /// <summary>
        /// Server id attached whenever null is given, either by the caller or by the retry in
        /// ValidateUsingAllVersion.
        /// </summary>
        const string static_id = "{E304460A-06EF-4B64-B5C0-BF737730A0FD}";
        /// <summary>
        /// Caller's server id, set only when the constructor received one; it undoes the switch to
        /// static_id that a failed retry leaves behind.
        /// </summary>
        Guid? old_org_guid;
        /// <summary>
        /// Id most recently passed to AttachGUID; the next V4 attempt starts with it.
        /// </summary>
        Guid? temp_guid;
        /// <summary>
        /// Replaced by ValidateUsingAllVersion on every attempt, so after validation its KeyVersion
        /// belongs to the last format tried.
        /// </summary>
        clsValidatorCommon cValidator = new clsValidatorCommon(LicenseVersion.eLicenseVersion.KeyGenV4);

        /// <summary>
        /// Parses a License Key based on the version.
        /// </summary>
        /// <param name="ServerID">SYSTEM.GUID | Pass <value>null</value> to restore to default</param>
        public clsValidator(Guid? ServerID)
        {
            // With null, old_org_guid stays empty, and later fallback steps keep whatever id
            // temp_guid holds.
            if (ServerID.HasValue)
            {
                old_org_guid = ServerID;
            }

            AttachGUID(ServerID);
        }

        ~clsValidator()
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
                // Only drops the helper reference; ValidateUsingAllVersion creates a new helper
                // per attempt, so validation still works afterwards.
                cValidator = null;
            }
        }

        #region V4

        #region Public

        /// <summary>
        /// Parses a License Key.
        /// </summary>
        /// <param name="Key">License Key</param>
        public ParseKey[] ValidateKey(String Key)
        {
            // Ends up holding a ParseKey (V3 or older) or a ParseKeyV4. The first format that
            // decodes without InvalidKeyException wins, and an InvalidKeyException from V1 reaches
            // the caller. Any other exception, such as a too-short decoded string, is not caught
            // and stops the chain.
            Object key = null;
            List<ParseKey> pk = new List<ParseKey>();
            try
            {
                // First keyversion to check against
                key = ValidateUsingAllVersion(Key, String.Empty, temp_guid, LicenseVersion.eLicenseVersion.KeyGenV4, true) as ParseKeyV4;
            }
            catch (InvalidKeyException)
            {
                try
                {
                    // A failed V4 retry leaves temp_guid at static_id; restoring the caller's id
                    // makes V3 start with it again.
                    if (old_org_guid.HasValue)
                    {
                        temp_guid = old_org_guid;
                    }
                    // If the above fails, check previous keyversion
                    key = ValidateUsingAllVersion(Key, String.Empty, temp_guid, LicenseVersion.eLicenseVersion.KeyGenV3, true) as ParseKey;
                }
                catch (InvalidKeyException)
                {
                    try
                    {
                        // Same restore before V2, because the V3 retry may also have switched
                        // temp_guid to static_id.
                        if (old_org_guid.HasValue)
                        {
                            temp_guid = old_org_guid;
                        }
                        // If the above fails, check previous keyversion
                        key = ValidateUsingAllVersion(Key, String.Empty, temp_guid, LicenseVersion.eLicenseVersion.KeyGenV2, true) as ParseKey;
                    }
                    catch (InvalidKeyException)
                    {
                        // If the above fails, check previous keyversion
                        key = ValidateUsingAllVersion(Key, String.Empty, null, LicenseVersion.eLicenseVersion.KeyGenV1, true) as ParseKey;
                    }
                }
            }
            if (key != null)
            {
                // The type checks are exact. Formats V3 and older yield one ParseKey. A V4 key
                // fans out into one ParseKey per product it covers, and all of them share license
                // type, server type, trial period, WFE count and issue date.
                if (key.GetType().Equals(typeof(ParseKey)))
                {
                    return new ParseKey[] { key as ParseKey };
                }
                else if (key.GetType().Equals(typeof(ParseKeyV4)))
                {
                    ParseKeyV4 tKey = key as ParseKeyV4;

                    foreach (var item in tKey.Products as Products.Product[])
                    {
                        // Each product value becomes the product type; KeyVersion comes from the
                        // helper created by the last attempt.
                        pk.Add(new ParseKey(((int)item), tKey.LicenseType, tKey.ServerType, tKey.TrialPeriod, cValidator.KeyVersion, tKey.WFECount, tKey.LicenseIssueDate));
                    }

                    return pk.ToArray();
                }
            }
            // Reached when the result is null or of another type.
            return new ParseKey[0];
        }

        /// <summary>
        /// Parses a License Key.
        /// </summary>
        /// <param name="Key">License Key</param>
        /// <param name="delimiter">Delimiter to split to string</param>
        public String ValidateKey(String Key, String delimiter)
        {
            // Same fallback chain as the overload above, but each step returns ValidateData's
            // delimited text, for example
            // "ServerType=1;LicensedMode=2;ProductType=3;ReviewPeriods=030" with ";" as delimiter.
            String key = String.Empty;
            try
            {
                // First keyversion to check against
                key = (String)ValidateUsingAllVersion(Key, delimiter, temp_guid, LicenseVersion.eLicenseVersion.KeyGenV4, true);
            }
            catch (InvalidKeyException)
            {
                try
                {
                    if (old_org_guid.HasValue)
                    {
                        temp_guid = old_org_guid;
                    }
                    // If the above fails, check previous keyversion
                    key = (String)ValidateUsingAllVersion(Key, delimiter, temp_guid, LicenseVersion.eLicenseVersion.KeyGenV3, true);
                }
                catch (InvalidKeyException)
                {
                    try
                    {
                        if (old_org_guid.HasValue)
                        {
                            temp_guid = old_org_guid;
                        }
                        // If the above fails, check previous keyversion
                        key = (String)ValidateUsingAllVersion(Key, delimiter, temp_guid, LicenseVersion.eLicenseVersion.KeyGenV2, true);
                    }
                    catch (InvalidKeyException)
                    {
                        // If the above fails, check previous keyversion
                        key = (String)ValidateUsingAllVersion(Key, delimiter, null, LicenseVersion.eLicenseVersion.KeyGenV1, true);
                    }
                }
            }

            return key;
        }

        /// <summary>
        /// Derives ten bytes with PBKDF2 (Rfc2898DeriveBytes), using the key as both password and
        /// salt, so equal keys give equal codes. The salt must be at least eight bytes, so shorter
        /// keys make the constructor throw. Each byte yields one character, so the code is ten
        /// characters long.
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

            // Builds text like ",37,200,123,..." that is split again below; the leading comma
            // gives an empty first element, which the loop skips.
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
                // The modulus is the previous digit sum squared, or 10 for the first byte or after
                // a zero sum, which also avoids dividing by zero. Example: bytes 37, 200, 123 give
                // 37 % 10 = 7 -> '7', 200 % 49 = 4 -> '4', 123 % 16 = 11 -> digit sum 2 -> '2'.
                execseed = Convert.ToInt32(item) % (calcseed == 0 ? mlpower : calcseed * calcseed);
                calcseed = 0;

                // Digit sum of execseed. A byte is at most 255, so the sum never exceeds 19 (from
                // 199), and Base36 is indexed only within 0..19.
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
        /// Null selects static_id. The id is recorded in temp_guid and set on the helper's s_Guid
        /// as 32 lowercase hex digits before DecodeKey runs.
        /// </summary>
        private void AttachGUID(Guid? ServerID)
        {
            if (!ServerID.HasValue)
            {
                ServerID = new Guid(static_id);
            }
            temp_guid = ServerID;
            cValidator.s_Guid = ServerID.Value.ToString("N").ToLower();

            if (cValidator.s_Guid.IndexOf('-') > -1)
            {
                cValidator.s_Guid = cValidator.s_Guid.Replace("-", String.Empty);
                cValidator.s_Guid = cValidator.s_Guid.Replace("{", String.Empty);
                cValidator.s_Guid = cValidator.s_Guid.Replace("}", String.Empty);
            }
        }

        /// <summary>
        /// Runs one format: it decodes with the given id, and on InvalidKeyException rebuilds the
        /// helper and tries once more with static_id. A second InvalidKeyException propagates, so
        /// ValidateKey moves to the next older format.
        /// </summary>
        private Object ValidateUsingAllVersion(String Key, String delimiter, Guid? ServerID, LicenseVersion.eLicenseVersion vVersion, bool returnAsObject)
        {
            Object retKey = null;
            try
            {
                // A new helper per call fixes the format that the decode and KeyVersion use.
                cValidator = new clsValidatorCommon(vVersion);
                AttachGUID(ServerID);
                retKey = ValidateData(Key, delimiter, vVersion, returnAsObject);
            }
            catch (InvalidKeyException)
            {
                cValidator = new clsValidatorCommon(vVersion);
                AttachGUID(null);
                retKey = ValidateData(Key, delimiter, vVersion, returnAsObject);
            }
            return retKey;
        }

        /// <summary>
        /// Slices the decoded key at fixed positions per format. A decoded string shorter than the
        /// layout makes Substring throw ArgumentOutOfRangeException, and an impossible date makes
        /// the DateTime constructor throw; the fallback chain catches neither. A non-empty
        /// delimiter selects text output, otherwise an object.
        /// </summary>
        private Object ValidateData(String Key, String delimiter, LicenseVersion.eLicenseVersion vVersion, bool returnAsObject)
        {
            Object returnValue = String.Empty;
            String decodedKey = String.Empty;
            switch (vVersion)
            {
                case LicenseVersion.eLicenseVersion.KeyGenV2:
                case LicenseVersion.eLicenseVersion.KeyGenV1:
                    // V1 and V2 share one layout: character 0 is server type, 1 licensed mode and
                    // 2 product type, each converted by HexToLong; characters 3-5 hold the review
                    // periods.
                    decodedKey = cValidator.DecodeKey(Key);

                    if (!String.IsNullOrEmpty(delimiter))
                    {
                        returnValue = "ServerType=" + cValidator.HexToLong(decodedKey.Substring(0, 1));
                        returnValue += delimiter + "LicensedMode=" + cValidator.HexToLong(decodedKey.Substring(1, 1));
                        returnValue += delimiter + "ProductType=" + cValidator.HexToLong(decodedKey.Substring(2, 1));
                        // Review periods stay as the raw three characters, so "030" prints as 030,
                        // while the object path below converts them to 30.
                        returnValue += delimiter + "ReviewPeriods=" + decodedKey.Substring(3, 3);
                    }
                    else
                    {
                        // ParseKey takes product, license and server type in reverse of their
                        // string order (characters 2, 1, 0).
                        returnValue = new ParseKey(cValidator.HexToLong(decodedKey.Substring(2, 1)), cValidator.HexToLong(decodedKey.Substring(1, 1)), cValidator.HexToLong(decodedKey.Substring(0, 1)), Convert.ToInt32(decodedKey.Substring(3, 3)), cValidator.KeyVersion);
                    }
                    break;
                case LicenseVersion.eLicenseVersion.KeyGenV3:
                    decodedKey = cValidator.DecodeKey(Key);
                    // V3 keeps the V1/V2 fields and adds month at 6-7, day at 8-9, year at 10-13
                    // and WFE count at 14-15.
                    int month = cValidator.HexToLong(decodedKey.Substring(6, 2));
                    int day = cValidator.HexToLong(decodedKey.Substring(8, 2));
                    int year = cValidator.HexToLong(decodedKey.Substring(10, 4));
                    int wfe = cValidator.HexToLong(decodedKey.Substring(14, 2));
                    DateTime dt = new DateTime(year, month, day);

                    if (!String.IsNullOrEmpty(delimiter))
                    {
                        returnValue = "ServerType=" + cValidator.HexToLong(decodedKey.Substring(0, 1));
                        returnValue += delimiter + "LicensedMode=" + cValidator.HexToLong(decodedKey.Substring(1, 1));
                        returnValue += delimiter + "ProductType=" + cValidator.HexToLong(decodedKey.Substring(2, 1));
                        returnValue += delimiter + "ReviewPeriods=" + decodedKey.Substring(3, 3);
                        // The date is printed in the current culture's short date form.
                        returnValue += delimiter + "IssueDate=" + dt.ToShortDateString();
                        returnValue += delimiter + "WFECount=" + wfe.ToString();
                    }
                    else
                    {
                        returnValue = new ParseKey(cValidator.HexToLong(decodedKey.Substring(2, 1)), cValidator.HexToLong(decodedKey.Substring(1, 1)), cValidator.HexToLong(decodedKey.Substring(0, 1)), Convert.ToInt32(decodedKey.Substring(3, 3)), cValidator.KeyVersion, wfe, dt);
                    }
                    break;
                case LicenseVersion.eLicenseVersion.KeyGenV4:
                    decodedKey = cValidator.DecodeKey(Key);
                    // V4 widens product type to characters 2-11, which moves trial period to
                    // 12-14, month to 15-16, day to 17-18, year to 19-22 and WFE count to 23-24.
                    int v4month = cValidator.HexToLong(decodedKey.Substring(15, 2));
                    int v4day = cValidator.HexToLong(decodedKey.Substring(17, 2));
                    int v4year = cValidator.HexToLong(decodedKey.Substring(19, 4));
                    int v4wfe = cValidator.HexToLong(decodedKey.Substring(23, 2));
                    DateTime v4dt = new DateTime(v4year, v4month, v4day);
                    ParseKeyV4 pKey = new ParseKeyV4(
                        cValidator.HexToLong(decodedKey.Substring(2, 10))
                        , cValidator.HexToLong(decodedKey.Substring(1, 1))
                        , cValidator.HexToLong(decodedKey.Substring(0, 1))
                        , Convert.ToInt32(decodedKey.Substring(12, 3)), cValidator.KeyVersion, v4wfe, v4dt);

                    if (!String.IsNullOrEmpty(delimiter))
                    {
                        // Products are listed joined with ", ". The issue date below uses
                        // DateTime's default format, which includes the time, unlike V3's short
                        // date.
                        String AllProducts = ((Products.Product[])pKey.Products).ToString(", ");
                        returnValue = null;
                        returnValue = "ServerType=" + pKey.ServerType;
                        returnValue += String.Format("{0}LicensedMode={1}", delimiter, pKey.LicenseType);
                        returnValue += String.Format("{0}ProductType={1}", delimiter, pKey.ProductType);
                        returnValue += String.Format("{0}Products=[{1}]", delimiter, AllProducts);
                        returnValue += String.Format("{0}ReviewPeriods={1}", delimiter, pKey.TrialPeriod);
                        returnValue += String.Format("{0}IssueDate={1}", delimiter, pKey.LicenseIssueDate);
                        returnValue += String.Format("{0}WFECount={1}", delimiter, pKey.WFECount);
                    }
                    else
                    {
                        returnValue = pKey;
                    }
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Result of a V4 decode. The full constructor expands the product type into a
        /// Products.Product array via GetAllItems, and ValidateKey later splits that array into
        /// separate ParseKey entries.
        /// </summary>
        private sealed class ParseKeyV4
        {
            private int _ProductType;
            private int _LicenseType;
            private int _ServerType;
            private int _TrialPeriod;
            private int _WFECount;
            private DateTime _IssueDate;
            private Products.Product[] _Product;

            public ParseKeyV4()
            { }

            public ParseKeyV4(int producttype, int licensetype, int servertype, int trialperiod, string keyversion, int wfecount, DateTime issuedate)
            {
                this._ProductType = producttype;
                this._LicenseType = licensetype;
                this._ServerType = servertype;
                this._TrialPeriod = trialperiod;
                this._WFECount = wfecount;
                this._IssueDate = issuedate;
                this._Product = ((Products.Product)producttype).GetAllItems<Products.Product>().Cast<Products.Product>().ToArray();
            }

            /// <summary>
            /// With this constructor Products stays null, and WFE count and issue date keep their
            /// defaults.
            /// </summary>
            public ParseKeyV4(int producttype, int licensetype, int servertype, int trialperiod, string keyversion)
            {
                this._ProductType = producttype;
                this._LicenseType = licensetype;
                this._ServerType = servertype;
                this._TrialPeriod = trialperiod;
            }

            /// <summary>
            /// Typed as Object; callers cast it back to Products.Product[].
            /// </summary>
            public Object Products
            {
                get
                {
                    return _Product;
                }
            }

            public int ProductType
            {
                get
                {
                    return this._ProductType;
                }
            }

            public int LicenseType
            {
                get
                {
                    return this._LicenseType;
                }
            }

            public int ServerType
            {
                get
                {
                    return this._ServerType;
                }
            }

            public int TrialPeriod
            {
                get
                {
                    return this._TrialPeriod;
                }
            }

            public int WFECount
            {
                get
                {
                    return _WFECount;
                }
            }

            public DateTime LicenseIssueDate
            {
                get
                {
                    return _IssueDate;
                }
            }
        }
        #endregion
        #endregion
    }
}
