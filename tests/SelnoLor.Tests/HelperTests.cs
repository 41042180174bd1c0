/*
 * Pins the date, hex-text and XML list helpers to fixed examples.
 */
using System;
using Xunit;

namespace SelnoLor.Tests
{
    public class HelperTests
    {
        [Fact]
        public void DateStamps()
        {
            // The stamp is yyMMdd and then six zeros, so the 14:30 time of day is dropped.
            Assert.Equal("240305000000", Utility.getStringTimeStamp(new DateTime(2024, 3, 5, 14, 30, 0)));
            Assert.Equal("050305000000", Utility.getStringTimeStamp(new DateTime(2005, 3, 5)));
            Assert.Equal("050305000000", Utility.getStringDate_NGA(new DateTime(2005, 3, 5)));

            DateTime now = DateTime.UtcNow;
            // Year, month and day each take two hex digits, not decimal: 5 March 2024 gives
            // 180305, because 24 is 0x18.
            string date = string.Format("{0:X2}{1:X2}{2:X2}", now.Year % 100, now.Month, now.Day);
            byte[] utc = null;
            Assert.NotEmpty(Utility.getUTCDate(ref utc));
            // After the first two bytes, the UTC date holds 0x14 and then that hex-coded date.
            Assert.Equal("14" + date, Reader.H(utc).Substring(4));
            Assert.Equal("14" + date, StringHelper.getUTCDateString().Substring(4));
            Assert.Equal(date, StringHelper.getSMFG_TimeStamp1().Substring(0, 6));
            Assert.Equal(12, StringHelper.getSMFG_TimeStamp1().Length);
        }

        [Fact]
        public void HexAndTextConversions()
        {
            StringHelper helper = new StringHelper();
            Assert.Equal("0a", helper.Formatx2("A"));
            // The spaces at the ends and the empty item are dropped, and A is padded to 0a.
            Assert.Equal("0a,ff", helper.CleanStringArray(" A,,ff "));
            // Commas are removed and only whole pairs become bytes, so the trailing 3 of 123 is
            // lost.
            Assert.Equal(new byte[] { 0x12 }, helper.GetBytes("1,2,3"));
            Assert.Equal("4142", helper.ConvertStringToHexString("AB"));
            Assert.Equal(0x7f, helper.ConvertHexToByte("7f"));
            Assert.Equal("12,34", helper.ParseHexWithComma("1234"));
            Assert.Equal("4142", StringHelper.ASCIItoHex("AB"));
            Assert.Equal("ab", StringHelper.ArrayToString(new[] { "a", "b" }));

            string hex = "";
            Assert.True(helper.getHexStringFromBytes(new byte[] { 0x0A, 0xFF }, ref hex));
            Assert.Equal("0aff", hex);
            string[] array = new string[2];
            Assert.True(helper.ArrayByteToArrayHex(new byte[] { 0x12, 0x34 }, ref array));
            Assert.Equal(new[] { "12", "34" }, array);
            array = new string[1];
            Assert.False(helper.ArrayByteToArrayHex(new byte[] { 0x12, 0x34 }, ref array));
            Assert.True(helper.StringToArray("A", ref array));
            Assert.Equal(new[] { "0A" }, array);
            // An odd last character is dropped, while a lone one is padded to 0A; the array is
            // replaced by one sized to the result.
            Assert.True(helper.StringToArray("ABCDE", ref array));
            Assert.Equal(new[] { "AB", "CD" }, array);
        }

        [Fact]
        public void ReadXmlLists()
        {
            const string xml = "<r><c><n>key</n><v>aa</v></c><c><n>iv</n><v>bb</v></c><e>x<b/></e></r>";
            XMLParser parser = new XMLParser();
            string[] names = null, values = null;
            // ParseXMLStringToByte upper-cases both names and values, while ParseXMLString keeps
            // the text as written.
            Assert.True(parser.ParseXMLStringToByte(xml, "SN", "c", ref names, ref values));
            Assert.Equal(new[] { "KEY", "IV" }, names);
            Assert.Equal(new[] { "AA", "BB" }, values);
            Assert.True(parser.ParseXMLString(xml, "c", ref names, ref values));
            Assert.Equal(new[] { "key", "iv" }, names);
            Assert.Equal(new[] { "aa", "bb" }, values);
            Assert.True(parser.ParseXMLElement(xml, "e", ref names, ref values));
            // ParseXMLElement gives each element's inner XML as the XML writer renders it, so <b/>
            // comes back as <b />.
            Assert.Equal(new[] { "x<b />" }, values);
            // A tag that appears nowhere makes the call return false.
            Assert.False(parser.ParseXMLString(xml, "none", ref names, ref values));
        }
    }
}
