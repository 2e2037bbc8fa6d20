/*
 * Turns a typed license key back into its hex payload and checks it. DecodeKey normalises the key
 * and unpacks its Base32 text with Base32Dec, which shifts bits through ShiftStrLeft. It then
 * decrypts the result through clsTripleDes, using a key chosen by the version given to the
 * constructor, and hex-encodes it with BinToHex. Finally it checks the version's expected length
 * and a two-digit MD5 checksum. Byte data is held in .NET strings where each char stands for one
 * code page 1252 byte, and for KeyGenV2 to KeyGenV4 s_Guid must be set before decoding.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace Weltetia.Licensing.Validator
{
    class clsValidatorCommon
    {
        private LicenseVersion.eLicenseVersion v_Validator = LicenseVersion.eLicenseVersion.KeyGenV1;

        /// <summary>
        /// There are 32 symbols, so each key character carries 5 bits, and a character's position
        /// in this string is its value.
        /// </summary>
        private const string BASE32MAPSTRING = "0123456789ABCDEFGHJKLMNPRSTVWXYZ"; // No I OQU
        private const string DES_PKey = "DES_KEY_PLACEHOLDER";
        
        public string s_Guid = string.Empty;
        /// <summary>
        /// Filled from the calling type's KeyVersion attribute; it stays null if none is found or
        /// the lookup throws.
        /// </summary>
        public string KeyVersion { get; set; }

        private const short m_divider = 5;
        private const int Mask32 = 0x1F;

        /// <summary>
        /// Initializes the validator for the given key version and reads the calling type's KeyVersion attribute.
        /// </summary>
        public clsValidatorCommon(LicenseVersion.eLicenseVersion vValidator)
        {
            try
            {
                // Frame 1 is the method that called this constructor, so the attributes read
                // belong to the type declaring that caller, not to this class.
                foreach (System.Attribute attr in System.Attribute.GetCustomAttributes(new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().ReflectedType))
                {
                    if (attr is KeyVersion)
                    {
                        KeyVersion data = (KeyVersion)attr;
                        KeyVersion = data.Version;
                        break;
                    }
                }
            }
            catch
            {
            }
            v_Validator = vValidator;
        }
        
        private string Base32Dec(string StrIn)
        {

            long i = 0;
            byte b = 0;
            string c = null;
            string o = null;
            string strEncoded = null;
            byte byo = 0;
            string sCharAtLoc = null;
            long Len = 0;

            strEncoded = StrIn;
            // Integer division drops leftover bits: 8 characters give 40 bits and exactly 5 bytes,
            // while 10 characters give 6 bytes and lose the top 2 of their 50 bits.
            Len = (int)(StrIn.Length * 5 / 8);

            for (i = 1; i <= Len; i++)
            {
                o += System.Text.Encoding.GetEncoding(1252).GetString(new byte[] { 0 });
            }

            for (i = 1; i <= StrIn.Length; i++)
            {

                c = strEncoded.Substring((int)(i - 1), 1);

                b = (byte)(BASE32MAPSTRING.IndexOf(c) + 1);
                b -= 1;

                // Shifting the whole buffer left by 5 bits frees the low 5 bits of its last byte
                // for this symbol's value, while bits pushed out of the first byte are dropped.
                o = ShiftStrLeft(o, 5);

                sCharAtLoc = o.Substring(o.Length - 1, 1);
                o = o.Substring(0, o.Length - 1);

                byo = System.Text.Encoding.GetEncoding(1252).GetBytes(sCharAtLoc)[0];
                byo |= b;

                sCharAtLoc = System.Text.Encoding.GetEncoding(1252).GetString(new byte[] { byo });
                o += sCharAtLoc;

            }

            return (o);

        }

        private string ShiftStrLeft(string StrIn, int Bits)
        {
            int LoopCount;
            string WorkStr;
            string ConvertedStr = "";
            byte bMask, bMask2, bTmp;
            int Bytes;
            byte bRightMask = 0;
            byte bLeftMask = 0;
            byte bCarryForward = 0;

            // For the 5-bit shift Base32Dec uses, Bytes is 0, bTmp is 5, bMask is 248 (the top
            // five bits) and bMask2 is 7 (the low three bits).
            Bytes = Bits / 8;
            bTmp = (byte)(Bits % 8);
            bMask = (byte)(255 - (Math.Pow(2, 8 - bTmp) - 1));
            bMask2 = (byte)~bMask;
            byte bmask3 = (byte)(Math.Pow(2, bTmp) - 1);
            LoopCount = 1;

            var strLen = StrIn.Length;
            int bitcnt = strLen * 8;

            WorkStr = StrIn;
            if (bitcnt > Bits)
            {
                if (Bytes > 0)
                {
                    WorkStr = WorkStr.Substring(WorkStr.Length - (strLen - Bytes));

                    for (LoopCount = 1; LoopCount <= Bytes; LoopCount++)
                    {
                        WorkStr = WorkStr + "\0";
                    }

                    ConvertedStr = WorkStr;
                }

                if (bTmp > 0)
                {
                    ConvertedStr = "";

                    for (LoopCount = 1; LoopCount <= WorkStr.Length; LoopCount++)
                    {
                        byte bByte = System.Text.Encoding.GetEncoding(1252).GetBytes(WorkStr.Substring(LoopCount - 1, 1))[0];
                        bRightMask = (byte)((bByte & bMask) & 0xFF);
                        bLeftMask = (byte)((bByte & bMask2) & 0xFF);
                        // The top bTmp bits of each byte drop down to become the low bits of the
                        // previous output byte, and its remaining bits move up; bCarryForward
                        // holds that upper part until the next byte supplies its low bits.
                        bRightMask = (byte)((bRightMask) / Math.Pow(2, 8 - bTmp));
                        bLeftMask = (byte)((bLeftMask) * Math.Pow(2, bTmp));

                        if (LoopCount == 1)
                        {
                            bCarryForward = bLeftMask;
                            ConvertedStr = "";
                        }
                        else
                        {
                            bCarryForward |= bRightMask;
                            ConvertedStr = ConvertedStr + System.Text.Encoding.GetEncoding(1252).GetString(new byte[] { bCarryForward });
                            bCarryForward = bLeftMask;
                        }
                    }

                    bCarryForward = (byte)(bCarryForward | ((byte)((bRightMask) & (byte)~bmask3)));
                    ConvertedStr = ConvertedStr + System.Text.Encoding.GetEncoding(1252).GetString(new byte[] { bCarryForward });
                }
            }
            else
            {
                // A shift of at least the full bit width clears every bit, so the result is all
                // zero bytes of the same length.
                for (LoopCount = 1; LoopCount <= strLen; LoopCount++)
                {
                    ConvertedStr += Convert.ToChar(0).ToString();
                }
            }

            return (ConvertedStr);

        }

        /// <summary>
        /// Returns an int despite the name, and empty or whitespace-only input gives 0 instead of a
        /// parse error.
        /// </summary>
        public int HexToLong(string HexValue)
        {
            HexValue = HexValue.Trim();
            if (HexValue.Length == 0)
            {
                return 0;
            }
            return int.Parse(HexValue, System.Globalization.NumberStyles.HexNumber);
        }

        private string BinToHex(string StrIn)
        {
            string strRes = "";
            string s, sHexCode;

            foreach (char ch in StrIn.ToCharArray())
            {
                s = ch.ToString();
                // Each char maps back to its single 1252 byte and comes out as two uppercase hex
                // digits, so the output is twice the input length.
                sHexCode = string.Format("{0:X}", System.Text.Encoding.GetEncoding(1252).GetBytes(s)[0]);
                if (sHexCode.Length == 1)
                {
                    sHexCode = "0" + sHexCode;
                }
                strRes += sHexCode;
            }

            return (strRes);
        }

        /// <summary>
        /// Create the checksum value.
        /// The check sum value is calculated as follows - take the first and the last letters of the md5 hash of the input.
        /// </summary>
        /// <param name="strValue">Input string.</param>
        /// <returns>Checksum value.</returns>
        private string CreateChecksumValue(string strValue)
        {
            clsMD5 clsHash = new clsMD5();
            string sTemp = clsHash.CreateMD5String(strValue);

            // take first and the last character.
            sTemp = sTemp.Substring(0, 1) + sTemp.Substring(sTemp.Length - 1);

            return (sTemp.ToUpper());
        }
        
        public string DecodeKey(string Key)
        {
			return DecodeKey(Key, v_Validator);
		}
		
		public string DecodeKey(string Key, LicenseVersion.eLicenseVersion vTripleDes)
		{
			string result = "";
			clsTripleDes TripleDes = new clsTripleDes(v_Validator);

			// Trimming, uppercasing and removing spaces let a key typed in lower case or with
			// spacing decode the same way.
			Key = Key.Trim().ToUpper(); // take care of lower case character
            Key = Key.Replace(" ", "");

			string s;
			s = Base32Dec(Key);

			// KeyGenV1 decrypts with the fixed DES_PKey, the later versions with s_Guid; any other
			// version value skips decryption.
			switch (v_Validator)
			{
				case LicenseVersion.eLicenseVersion.KeyGenV1:
					s = TripleDes.DecryptString(s, DES_PKey);
					break;
				case LicenseVersion.eLicenseVersion.KeyGenV2:
				case LicenseVersion.eLicenseVersion.KeyGenV3:
				case LicenseVersion.eLicenseVersion.KeyGenV4:
					s = TripleDes.DecryptString(s, s_Guid);
					break;
			}
			result = BinToHex(s);
			TripleDes = null;

			result = result.Trim();

			int TotalLength = 8;
			switch (v_Validator)
			{
				case LicenseVersion.eLicenseVersion.KeyGenV1:
				case LicenseVersion.eLicenseVersion.KeyGenV2:
					TotalLength = 8;
					break;
				case LicenseVersion.eLicenseVersion.KeyGenV3:
					TotalLength = 18;
					break;
				case LicenseVersion.eLicenseVersion.KeyGenV4:
					// KeyGenV4 drops its final hex digit before the length check, so its decrypted
					// data must give 28 hex digits.
					if (!String.IsNullOrEmpty(result))
					{
						result = result.Substring(0, result.Length - 1);
					}
					TotalLength = 27; 
					break;
			}

			// The length counts the payload plus two checksum digits, so KeyGenV1 and KeyGenV2
			// carry 6 payload digits and KeyGenV3 carries 16.
			if (result.Length != TotalLength)
			{
                throw new InvalidKeyException("Invalid key");
            }

			// The last two digits must equal the first and last characters of the MD5 of the
			// preceding digits, uppercased.
			string checksum = result.Substring(result.Length - 2);
			if (!CreateChecksumValue(result.Substring(0, result.Length - 2)).Equals(checksum))
			{
                throw new InvalidKeyException("Invalid key");
            }

            // Only the payload is returned, without its checksum.
            return result.Substring(0, result.Length - 2);
		}
    }


}
