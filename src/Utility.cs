using System;
using System.Media;
using IDTechSDK;

namespace SelnoLor
{ 
    public class Utility
    {
        public static string getStringTimeStamp(DateTime utcdate)
        {
            string Year = utcdate.Year.ToString();
            string Hour = "00";
            string Minute = "00";
            string Second = "00";


            string YY = utcdate.Year.ToString();
            string YLen = "";

            // Splits the year at the century: 2024 gives "24", 2005 gives "05".
            YLen = (Int16.Parse(Year.Substring(2, Year.Length - 2))).ToString("D2");
            YY = (Int16.Parse(Year.Substring(0, Year.Length - 2))).ToString();
            string MM = (Int16.Parse(utcdate.Month.ToString())).ToString();
            string DD = (Int16.Parse(utcdate.Day.ToString())).ToString();
            if (MM.Length == 1)
            {
                MM = "0" + MM;
            }
            if (DD.Length == 1)
            {
                DD = "0" + DD;
            }

            // Time fields are always "000000", so the stamp marks midnight of the given date, e.g.
            // 2024-03-05 gives "240305000000".
            string timestamp = YLen + MM + DD + Hour + Minute + Second;

            return timestamp;

        }

        public static string getUTCDate(ref byte[] _utcdate)
        {
            DateTime mydate = DateTime.UtcNow;

            string Year = mydate.Year.ToString();
            // Every field is sent as one byte in hex rather than as decimal digits, e.g. 14:30 on
            // 2024-03-05 gives bytes 0E 1E 14 18 03 05.
            string Hour = (Int16.Parse(mydate.Hour.ToString())).ToString("X2");
            string Minute =(Int16.Parse(mydate.Minute.ToString())).ToString("X2");



            string YY = mydate.Year.ToString();
            string YLen = "";

            YLen = (Int16.Parse(Year.Substring(2, Year.Length - 2))).ToString("X2");
            YY = (Int16.Parse(Year.Substring(0, Year.Length - 2))).ToString("X2");
            string MM = (Int16.Parse(mydate.Month.ToString())).ToString("X2");
            string DD = (Int16.Parse(mydate.Day.ToString())).ToString("X2");


            // 20150921 fix NGA provisioning device - previous command cause device to hang. formatted all values to 2 digits hex.
            string timestamp = Hour + Minute + YY + YLen + MM + DD;
            
            _utcdate = Common.getByteArray(timestamp);
            // Returns the sent time as local-format text for display; seconds are not sent to the
            // device.
            return mydate.ToString();
        }

        public static string getStringDate_NGA(DateTime mydate)
        {
            string Year = mydate.Year.ToString();
            string Hour = "00";
            string Minute = "00";
            string Second = "00";

            string YY = mydate.Year.ToString();
            string YLen = "";

            // Year, month and day stay decimal here and month and day are padded to two digits;
            // 2024-03-05 gives "240305000000".
            YLen = Year.Substring(2, Year.Length - 2).ToString();
            string MM = mydate.Month.ToString().ToString();
            if (int.Parse(MM) < 10)
            {
                MM = "0" + MM;
            }
            string DD = mydate.Day.ToString().ToString();
            if (int.Parse(DD) < 10)
            {
                DD = "0" + DD;
            }

            string timestamp = YLen + MM + DD + Hour + Minute + Second;

            return timestamp;

        }
    }
}
