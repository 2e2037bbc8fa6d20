/*
 * Decodes a key in the first format without any server id and returns its fields as delimited
 * text. The KeyGenV1 helper is built once per instance, and Dispose only drops the reference to
 * it.
 */
using Weltetia.Licensing.Validator.Core;
using Weltetia.Licensing.Validator.Core.License;
using System;
using System.Security.Cryptography;

namespace Weltetia.Licensing.Validator
{
    /// <summary>
    /// Parses the License Keys generated after KeyGen v1.
    /// </summary>
    [KeyVersion(Version = "1.0.0.0")]
    public class clsValidatorV1 : IDisposable
    {
        clsValidatorCommon cValidator = new clsValidatorCommon(LicenseVersion.eLicenseVersion.KeyGenV1);


        /// <summary>
        /// Parses a License Key based on KeyGen v1.
        /// </summary>
        public clsValidatorV1()
        {

        }

        ~clsValidatorV1()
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

        /// <summary>
        /// Reads fixed positions: character 0 is server type, 1 licensed mode and 2 product type
        /// (each via HexToLong), and 3-5 are review periods kept as raw text. The delimiter is
        /// inserted as given, so an empty one runs the pairs together, as in
        /// "ServerType=1LicensedMode=2".
        /// </summary>
        public String ValidateKey(String Key, String delimiter)
        {
            String returnValue = String.Empty;
            String decodedKey = cValidator.DecodeKey(Key);

            returnValue = "ServerType=" + cValidator.HexToLong(decodedKey.Substring(0, 1));
            returnValue += delimiter + "LicensedMode=" + cValidator.HexToLong(decodedKey.Substring(1, 1));
            returnValue += delimiter + "ProductType=" + cValidator.HexToLong(decodedKey.Substring(2, 1));
            returnValue += delimiter + "ReviewPeriods=" + decodedKey.Substring(3, 3);

            return returnValue;
        }
    }
}
