/*
 * Converts between text, hex digit strings and byte arrays for the rest of the program; SMSG uses
 * ASCIItoHex to encode device serial numbers. GetBytes and ParseHexWithComma share one pattern:
 * they keep only the characters IsHexDigit accepts, drop a trailing odd digit, then read pairs,
 * and GetBytes turns each pair into a byte with HexToByte. Formatx2 and CleanStringArray throw on
 * non-hex text, while getHexStringFromBytes and ArrayByteToArrayHex catch errors and return false.
 */
using System;
using System.Linq;
using System.Text;

namespace SelnoLor
{
    public class StringHelper
    {
        /// <summary>
        /// Parses value as hex and writes it back in lower case with at least two digits, so "A"
        /// gives "0a" and "1FF" gives "1ff"; non-hex text throws.
        /// </summary>
        public string Formatx2(string value)
        {
            string result = Convert.ToInt32(value, 16).ToString("x2");

            return result;
        }

        /// <summary>
        /// Normalises a comma-separated list of hex values: blank entries are skipped and every
        /// other entry is re-parsed and padded, so " A, ,ff" gives "0a,ff"; the last comma is
        /// trimmed, and all-blank input gives an empty string.
        /// </summary>
        public string CleanStringArray(string hexstring)
        {
            string[] ArrayString = hexstring.Split(new char[] { ',' });
            string b = "";
            StringBuilder sb = new StringBuilder();

            foreach (string s in ArrayString)
            {
                if (!string.IsNullOrEmpty(s.Trim()))
                {
                    int value = Convert.ToInt32(s.Trim(), 16);
                    sb.Append(value.ToString("x2") + ",");
                    
                }

            }

            b = sb.ToString();
            if (b.Length > 0)
                b = b.Substring(0, b.Length - 1);
            return b;
        }

        /// <summary>
        /// Non-hex characters are skipped rather than rejected, so "0x1A 2" keeps 0, 1, A and 2 and
        /// yields bytes 0x01 and 0xA2; the 0 of a "0x" prefix counts as a digit.
        /// </summary>
        public byte[] GetBytes(string hexString)
        {
            string temphexString = "";
            foreach (char c in hexString)
            {
                if (IsHexDigit(c))
                    temphexString += c;
            }

            // A lone trailing digit is dropped, so an odd count never leaves half a byte.
            if (temphexString.Length % 2 != 0)
            {
                temphexString = temphexString.Substring(0, temphexString.Length - 1);
            }

            int numberBytes = temphexString.Length / 2;
            byte[] bytes = new byte[numberBytes];
            string subString;
            int inc = 0;
            for (int x = 0; x < bytes.Length; x++)
            {
                subString = new string(new char[] { temphexString[inc], temphexString[inc + 1] });
                bytes[x] = HexToByte(subString);
                inc += 2;
            }
            return bytes;
        }

        /// <summary>
        /// Writes each character's code as upper-case hex with at least two digits, so "Az" gives
        /// "417A"; codes above 0xFF take more than two digits.
        /// </summary>
        public string ConvertStringToHexString(string _regString)
        {
            string temphexStr = "";
            string _acctName = _regString;
            for (int i = 0; i < _acctName.Length; i++)
            {
                Char temp = _acctName[i];
                temphexStr = temphexStr + ((int)temp).ToString("X2");
            }

            return temphexStr;

        }

        public byte ConvertHexToByte(string hex)
        {
            return HexToByte(hex);
        }

        /// <summary>
        /// Appends lower-case digits to whatever HexString already holds, so callers pass an empty
        /// string for a fresh result; a null array throws inside Count and returns false.
        /// </summary>
        public bool getHexStringFromBytes(byte[] arrayByte, ref string HexString)
        {
            try
            {
                string Temp = "";

                for (int i = 0; i < Enumerable.Count(arrayByte); i++)
                {
                    Temp = arrayByte[i].ToString("x2");
                    HexString = HexString + Temp;
                }
                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the elements with no separator; a null element throws.
        /// </summary>
        public static string ArrayToString(string[] arrayString)
        {
            string returnString = "";
            for (int i = 0; i < Enumerable.Count(arrayString); i++)
            { returnString += arrayString[i].ToString(); }
            return returnString;
        }

        /// <summary>
        /// Appends the two hex digits of each byte to arrayHex at the same index; false when
        /// arrayHex is too short.
        /// </summary>
        public bool ArrayByteToArrayHex(byte[] arrayByte, ref string[] arrayHex)
        {

            try
            {
                for (int index = 0; index < Enumerable.Count(arrayByte); index++)
                {
                    int byteToHex = arrayByte[index];
                    // A null entry becomes just the two digits, since string concatenation treats
                    // null as empty.
                    arrayHex[index] += byteToHex.ToString("x2");
                }
                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same filtering as GetBytes but returns the pairs as text, with case kept, so
        /// "a1b2c" gives "a1,b2".
        /// </summary>
        public string ParseHexWithComma(string hexString)
        {
            string temphexString = "";
            string returnString = "";
            foreach (char c in hexString)
            {
                if (IsHexDigit(c))
                    temphexString += c;
            }

            if (temphexString.Length % 2 != 0)
            {
                temphexString = temphexString.Substring(0, temphexString.Length - 1);
            }

            int numberBytes = temphexString.Length / 2;
            string[] bytes = new string[numberBytes];
            string subString;
            int inc = 0;
            for (int x = 0; x < bytes.Length; x++)
            {
                subString = new string(new char[] { temphexString[inc], temphexString[inc + 1] });
                returnString = returnString + subString + ",";
                inc += 2;
            }
            if (returnString.Length > 0)
                returnString = returnString.Substring(0, returnString.Length - 1);
            return returnString;
        }

        /// <summary>
        /// Splits hexString into two-character pieces without filtering; a single character gets a
        /// leading zero, so "5" gives ["05"], an odd length drops the last character, so "abc"
        /// gives ["ab"], and an empty string resizes arrayString to zero length.
        /// </summary>
        public bool StringToArray(string hexString, ref string[] arrayString)
        {
            string tempHex = "";
            bool boolReturn = false;

            if (hexString.Length == 1)
            {
                Array.Resize(ref arrayString, 1);
                arrayString[0] = "0" + hexString;
                boolReturn = true;
                return boolReturn;
            }

            tempHex = hexString;

            // factor 2
            if (tempHex.Length % 2 != 0)
            {
                tempHex = tempHex.Substring(0, tempHex.Length - 1);
            }

            int numberBytes = tempHex.Length / 2;
            Array.Resize(ref arrayString, numberBytes);
            char[] sep = hexString.ToCharArray();

            string subString, separator1, separator2;
            int inc = 0;
            for (int x = 0; x < numberBytes; x++)
            {

                separator1 = sep[inc].ToString();
                separator2 = sep[inc + 1].ToString();

                if (string.IsNullOrEmpty(separator1) || string.IsNullOrEmpty(separator2))
                {
                    break;
                }
                subString = new string(new char[] { sep[inc], sep[inc + 1] });
                arrayString[x] = subString;
                inc += 2;
            }

            boolReturn = true;
            return boolReturn;
        }

        /// <summary>
        /// Case-insensitive test for the digits 0-9 and the letters A-F.
        /// </summary>
        private static bool IsHexDigit(char c)
        {
            int numA = Convert.ToInt32('A');
            int num0 = Convert.ToInt32('0');
            c = char.ToUpper(c);
            int numChar = Convert.ToInt32(c);
            if (numChar >= numA && numChar < (numA + 6))
                return true;
            if (numChar >= num0 && numChar < (num0 + 10))
                return true;
            return false;
        }

        /// <summary>
        /// Takes one or two hex digits; other lengths throw ArgumentException, and non-hex digits
        /// make byte.Parse throw.
        /// </summary>
        private static byte HexToByte(string hex)
        {
            if (hex.Length > 2 || hex.Length <= 0)
                throw new ArgumentException("hex must be 1 or 2 characters in length");
            byte newByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            return newByte;
        }

        public static string ASCIItoHex(string Value)
        {
            StringBuilder sb = new StringBuilder();

            string ASCII = Value;
            foreach (char c in ASCII)
            {
                // The cast keeps only the low byte of each character, so text outside the
                // single-byte range does not round-trip; output is lower case, for example "SN1"
                // gives "534e31".
                byte tmp = (byte)c;
                sb.Append(String.Format("{0:x2}", tmp));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Packs UTC hour, minute, century, year in century, month and day as two upper-case hex
        /// digits each, in that order; the year string is split after its first two digits, and
        /// hour 13 gives "0D".
        /// </summary>
        public static string getUTCDateString()
        {            
            DateTime dateTime = DateTime.UtcNow;
            string localYearString = dateTime.Year.ToString();
            string hexHour = dateTime.Hour.ToString("X2");
            string hexMinute = dateTime.Minute.ToString("X2");
            string hexYear = Int16.Parse(localYearString.Substring(2, localYearString.Length - 2)).ToString("X2");
            string hexCentury = Int16.Parse(localYearString.Substring(0, localYearString.Length - 2)).ToString("X2");
            string hexMonth = dateTime.Month.ToString("X2");
            string hexDay = dateTime.Day.ToString("X2");
            string timestamp = hexHour + hexMinute + hexCentury + hexYear + hexMonth + hexDay;
            

            return timestamp;
        }


        /// <summary>
        /// UTC year in century, month, day, hour, minute and second, each as two hex digits.
        /// </summary>
        public static string getSMFG_TimeStamp1()
        {
            DateTime dateTime = DateTime.UtcNow;
            string localYearString = dateTime.Year.ToString();
            string hexYear = Int16.Parse(localYearString.Substring(2, localYearString.Length - 2)).ToString("X2");

            string hexMonth = dateTime.Month.ToString("X2");
            string hexDay = dateTime.Day.ToString("X2");
            string hexHour = dateTime.Hour.ToString("X2");
            string hexMinute = dateTime.Minute.ToString("X2");
            string hexSecond = dateTime.Second.ToString("X2");

            // Unlike getUTCDateString, this stamp has no century field, runs from year down to
            // second, and adds the seconds.
            string timestamp = hexYear + hexMonth + hexDay + hexHour + hexMinute + hexSecond;

            return timestamp;
        }
    }
}
