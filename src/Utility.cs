/*
 * Formats dates for device commands. Two methods give decimal yyMMdd text with the time fixed at
 * 000000. getUTCDate turns the current UTC time into six bytes whose values equal the time fields.
 * The methods share no state.
 */
using System;
using IDTechSDK;

namespace SelnoLor
{ 
    public class Utility
    {
        /// <summary>
        /// Only the date part is used; the hour, minute and second of utcdate are ignored and
        /// written as zeros.
        /// </summary>
        public static string getStringTimeStamp(DateTime utcdate)
        {
            string Year = utcdate.Year.ToString();
            string Hour = "00";
            string Minute = "00";
            string Second = "00";


            // The year within its century: 2024 gives "24", 2005 gives "05".
            string YY = (Int16.Parse(Year.Substring(2, Year.Length - 2))).ToString("D2");
            string MM = utcdate.Month.ToString();
            string DD = utcdate.Day.ToString();
            // Single-digit months and days get a leading zero, so March 5 gives "0305".
            if (MM.Length == 1)
            {
                MM = "0" + MM;
            }
            if (DD.Length == 1)
            {
                DD = "0" + DD;
            }

            string timestamp = YY + MM + DD + Hour + Minute + Second;

            return timestamp;

        }

        public static string getUTCDate(ref byte[] _utcdate)
        {
            DateTime mydate = DateTime.UtcNow;

            string Year = mydate.Year.ToString();
            // Each field is written as two hex digits of its value, so the byte sent equals the
            // number. For example, hour 13 becomes "0D", or 0x0D, not the digits 1 and 3.
            string Hour = mydate.Hour.ToString("X2");
            string Minute = mydate.Minute.ToString("X2");



            string YY = (Int16.Parse(Year.Substring(2, Year.Length - 2))).ToString("X2");
            // The century comes from the first two year digits. Year 2024 gives CC "14" (20) and
            // YY "18" (24).
            string CC = (Int16.Parse(Year.Substring(0, Year.Length - 2))).ToString("X2");
            string MM = mydate.Month.ToString("X2");
            string DD = mydate.Day.ToString("X2");


            // 20150921 fix NGA provisioning device - previous command cause device to hang. formatted all values to 2 digits hex.
            string timestamp = Hour + Minute + CC + YY + MM + DD;
            
            _utcdate = Common.getByteArray(timestamp);
            // The return value is the same instant in DateTime's default text form, which follows
            // the current culture.
            return mydate.ToString();
        }

        /// <summary>
        /// The output matches getStringTimeStamp; the year digits are taken directly as text, and
        /// padding is decided by comparing the parsed value with 10.
        /// </summary>
        public static string getStringDate_NGA(DateTime mydate)
        {
            string Year = mydate.Year.ToString();
            string Hour = "00";
            string Minute = "00";
            string Second = "00";

            string YY = Year.Substring(2, Year.Length - 2);
            string MM = mydate.Month.ToString();
            if (int.Parse(MM) < 10)
            {
                MM = "0" + MM;
            }
            string DD = mydate.Day.ToString();
            if (int.Parse(DD) < 10)
            {
                DD = "0" + DD;
            }

            string timestamp = YY + MM + DD + Hour + Minute + Second;

            return timestamp;

        }
    }
}
