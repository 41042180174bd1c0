using System;
using System.IO;
using IDTechSDK;
using Xunit;
using static SelnoLor.Tests.Reader;

namespace SelnoLor.Tests
{
    public class RKITests
    {
        /// <summary>
        /// CEK is 10 bytes and CSK 12, which gives the 0A and 0C lengths in the expected frames.
        /// </summary>
        const string CEK = "00112233445566778899", CSK = "AABBCCDDEEFF001122334455";
        const DEVICE_PROTOCOL_Types IDG = DEVICE_PROTOCOL_Types.PROTOCOL_IDGENERATION, NGA = DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_WINSCARD;

        [Fact]
        public void IsTestCertTellsProductionFromTest()
        {
            // prod.der and test.der are read from the test output directory, so both files must be
            // copied there.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Assert.False(RKI.isTestCert(File.ReadAllBytes(Path.Combine(dir, "prod.der"))));
            Assert.True(RKI.isTestCert(File.ReadAllBytes(Path.Combine(dir, "test.der"))));
        }

        [Fact]
        public void SendCertificatesBothProtocols()
        {
            byte[] response = null;
            Play(IDG, "9000");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.RKI_SendCertificates(B(CEK), B(CSK), ref response));
            // The frame is 92 01 and then each field with a two-byte big-endian length: 000A
            // before the 10-byte CEK and 000C before the 12-byte CSK.
            Assert.Equal("9201000A" + CEK + "000C" + CSK, Sent(0));
            Assert.Equal("9000", H(response));

            Play(NGA, Ack);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.RKI_SendCertificates(B(CEK), B(CSK), ref response));
            // The frame is 76 46 33, then the length of the rest, little-endian: 0x1A = 26 = 2 +
            // 10 + 2 + 12. Each field follows with its own little-endian length.
            Assert.Equal("7646331A000A00" + CEK + "0C00" + CSK, Sent(0));
        }

        [Fact]
        public void SendCertificatesFailures()
        {
            byte[] response = null;
            // Each call takes one reply: 15010A makes the first call return 0x010A, 0700 makes the
            // second return XML_UNKNOWN_ERROR, and the third finds no reply left.
            Play(NGA, "15010A", "0700");
            Assert.Equal((RETURN_CODE)0x010A, RKI.RKI_SendCertificates(B(CEK), B(CSK), ref response));
            Assert.Equal(RETURN_CODE.XML_UNKNOWN_ERROR, RKI.RKI_SendCertificates(B(CEK), B(CSK), ref response));
            Assert.Equal(RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE, RKI.RKI_SendCertificates(B(CEK), B(CSK), ref response));
            // A 3-byte CSK is refused before anything is sent, which the count of 3 frames
            // confirms.
            Assert.Equal(RETURN_CODE.INVALID_PARAMETER, RKI.RKI_SendCertificates(B(CEK), B("112233"), ref response));
            Assert.Equal(3, StandInReader.Sent.Count);
        }

        [Fact]
        public void KeyRequestBothProtocols()
        {
            byte[] maxkey = null, sign = null, nonce = null;
            string log = "", reply = "";
            // The reply holds three fields with two-byte big-endian lengths, AABB, CC and 112233,
            // read as key, nonce and signature in that order.
            Play(IDG, "0002AABB0001CC0003112233");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.RKI_KeyRequest("0102", ref maxkey, ref sign, ref nonce, ref log));
            // The IDG key request sends 92 02 and then the nonce bytes, with no length in front of
            // them.
            Assert.Equal("92020102", Sent(0));
            Assert.Equal(new[] { "AABB", "CC", "112233" }, new[] { H(maxkey), H(nonce), H(sign) });

            // The NGA reply is 06 and five more bytes, then three fields from offset 6 with
            // little-endian lengths: 0100 DD, 0200 EEFF and 0100 44.
            Play(NGA, "060000000000" + "0100DD" + "0200EEFF" + "010044");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.RKI_KeyRequestTEST("0102", ref maxkey, ref sign, ref nonce, ref reply, ref log));
            // The rest length 0x0004 covers the two-byte field length and the two nonce bytes.
            Assert.Equal("76463504000200" + "0102", Sent(0));
            Assert.Equal("0600000000000100DD0200EEFF010044", reply);
            Assert.Equal(new[] { "DD", "EEFF", "44" }, new[] { H(maxkey), H(nonce), H(sign) });
        }

        [Fact]
        public void KeyRequestBadReplies()
        {
            byte[] maxkey = null, sign = null, nonce = null;
            string log = "";
            Play(IDG, "0005AA");
            Assert.Equal(RETURN_CODE.XML_PARSER_ERROR, RKI.RKI_KeyRequest("01", ref maxkey, ref sign, ref nonce, ref log));
            Play(NGA, "15010A");
            // As in the certificate test, the 15010A reply comes back as code 0x010A, and the log
            // records the failure.
            Assert.Equal((RETURN_CODE)0x010A, RKI.RKI_KeyRequest("01", ref maxkey, ref sign, ref nonce, ref log));
            Assert.StartsWith("Key request failed.", log);
        }

        [Fact]
        public void SetKeysBothProtocols()
        {
            string command = "", log = "";
            Play(IDG, "9000");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.RKI_SetKeys("01", "02", "0304", "05", "06", "07", ref command, ref log));
            // Six IDG fields, each with a two-byte big-endian length: 01, 02, 0304, 05, 06 and 07.
            // The expected string is split only for reading.
            Assert.Equal("9203" + "000101000102000203040001050001060001" + "07", Sent(0));

            Play(NGA, Ack, "1501");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.RKI_SetKeys("01", "02", "0304", "05", "06", "07", ref command, ref log));
            // The rest length is 0x13 = 19: six two-byte lengths plus seven data bytes.
            Assert.Equal("7646361300" + "010001" + "010002" + "02000304" + "010005" + "010006" + "010007", Sent(0));
            Assert.Equal(RETURN_CODE.SPECTRUMPRO_EEPROM_WRITE_FAIL, RKI.RKI_SetKeys("01", "02", "0304", "05", "06", "07", ref command, ref log));
            // A one-digit field is not whole hex pairs, so it is refused with a parser error.
            Assert.Equal(RETURN_CODE.XML_PARSER_ERROR, RKI.RKI_SetKeys("1", "02", "0304", "05", "06", "07", ref command, ref log));
        }

        [Fact]
        public void KeyVerificationBothProtocols()
        {
            string kv = "", ka = "", nonce = "", log = "", outlog = "";
            // In the second reply the first and third fields have length zero, and the second call
            // refuses that reply.
            Play(IDG, "0001A10001B10002C1C2", "0000" + "0001B10000");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.RKI_KeyVerification("0102", ref kv, ref ka, ref nonce, ref log, ref outlog));
            // Unlike the key request, verification sends the nonce with its two-byte length, 0002,
            // in front.
            Assert.Equal("920400020102", Sent(0));
            // The values come back as lower-case hex, read from the reply in the order key value,
            // nonce, ka.
            Assert.Equal(new[] { "a1", "b1", "c1c2" }, new[] { kv, nonce, ka });
            Assert.Equal(RETURN_CODE.XML_PARSER_ERROR, RKI.RKI_KeyVerification("0102", ref kv, ref ka, ref nonce, ref log, ref outlog));

            Play(NGA, "060000000000" + "0100A2" + "0100B2" + "0200C3C4", "060000000000" + "0900A2");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.RKI_KeyVerification("0102", ref kv, ref ka, ref nonce, ref log, ref outlog));
            Assert.Equal("76463704000200" + "0102", Sent(0));
            Assert.Equal(new[] { "a2", "b2", "c3c4" }, new[] { kv, nonce, ka });
            Assert.Equal(RETURN_CODE.XML_PARSER_ERROR, RKI.RKI_KeyVerification("0102", ref kv, ref ka, ref nonce, ref log, ref outlog));
            Assert.StartsWith("NGA - Device keys verification failed", log);
        }

        [Fact]
        public void CreateCommandStringsOffline()
        {
            string command = "", log = "";
            // The offline IDG builder gives only the length-prefixed fields, without the 92 xx
            // bytes, while NGA gives the whole frame.
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Create_SendCertificatesCommandString("IDG", CEK, CSK, ref command));
            Assert.Equal("000A" + CEK + "000C" + CSK, command);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Create_SendCertificatesCommandString("NGA", CEK, CSK, ref command));
            Assert.Equal("7646331A000A00" + CEK + "0C00" + CSK, command);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Create_KeyRequestCommandString("IDG", "0102", ref command));
            Assert.Equal("0102", command);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Create_KeyRequestCommandString("NGA", "0102", ref command));
            Assert.Equal("76463504000200" + "0102", command);
            // Whatever SC is given, 59 is sent.
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Create_SetKeysCommandString("IDG", "01", "02", "03", "04", "05", "FF", ref command, ref log));
            Assert.Equal("000101000102000103000104000105000159", command);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Create_SetKeysCommandString("NGA", "01", "02", "03", "04", "05", "FF", ref command, ref log));
            // The rest length is 0x12 = 18: six two-byte lengths plus six one-byte fields.
            Assert.Equal("7646361200010001010002010003010004010005010059", command);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Create_KeyVerificationCommandString("IDG", "0102", ref command));
            Assert.Equal("00020102", command);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Create_KeyVerificationCommandString("NGA", "0102", ref command));
            Assert.Equal("76463704000200" + "0102", command);
        }

        [Fact]
        public void CreateCommandStringsRefuseBadInput()
        {
            string command = "", log = "";
            // Only the exact strings IDG and NGA are accepted, and case counts, so idg is refused
            // just like P2, an empty string or NGA2.
            Assert.Equal(RETURN_CODE.INVALID_OPERATING_MODE, RKI.Create_SendCertificatesCommandString("idg", CEK, CSK, ref command));
            Assert.Equal(RETURN_CODE.INVALID_OPERATING_MODE, RKI.Create_KeyRequestCommandString("P2", "01", ref command));
            Assert.Equal(RETURN_CODE.INVALID_OPERATING_MODE, RKI.Create_SetKeysCommandString("", "01", "02", "03", "04", "05", "06", ref command, ref log));
            Assert.Equal(RETURN_CODE.INVALID_OPERATING_MODE, RKI.Create_KeyVerificationCommandString("NGA2", "01", ref command));
            Assert.Equal(RETURN_CODE.INVALID_PARAMETER, RKI.Create_SendCertificatesCommandString("NGA", "0011", CSK, ref command));
            Assert.Equal(RETURN_CODE.XML_PARSER_ERROR, RKI.Create_SetKeysCommandString("NGA", "0", "02", "03", "04", "05", "06", ref command, ref log));
        }

        [Fact]
        public void ParseRepliesOffline()
        {
            string kn = "", rsa = "", nonce = "", log = "", kv = "", ka = "";
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Parse_KeyRequest("IDG", "0002aabb0001cc0003112233", ref kn, ref rsa, ref nonce, ref log));
            // The key name comes out lower case and the nonce upper case, whatever the case of the
            // reply, as the NGA line below also shows.
            Assert.Equal(new[] { "aabb", "CC", "112233" }, new[] { kn, nonce, rsa });
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Parse_KeyRequest("NGA", "060000000000" + "0100DD0200EEFF010044", ref kn, ref rsa, ref nonce, ref log));
            Assert.Equal(new[] { "dd", "EEFF", "44" }, new[] { kn, nonce, rsa });
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Parse_KeyVerification("IDG", "0001A10001B10002C1C2", ref kv, ref ka, ref nonce, ref log));
            Assert.Equal(new[] { "a1", "b1", "c1c2" }, new[] { kv, nonce, ka });
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, RKI.Parse_KeyVerification("NGA", "060000000000" + "0100A20100B20200C3C4", ref kv, ref ka, ref nonce, ref log));
            Assert.Equal(new[] { "a2", "b2", "c3c4" }, new[] { kv, nonce, ka });
        }

        [Fact]
        public void ParseRepliesRefuseBadData()
        {
            string kn = "", rsa = "", nonce = "", log = "";
            Assert.Equal(RETURN_CODE.XML_PARSER_ERROR, RKI.Parse_KeyRequest("IDG", "0003AABB", ref kn, ref rsa, ref nonce, ref log));
            Assert.Equal(RETURN_CODE.XML_PARSER_ERROR, RKI.Parse_KeyRequest("NGA", "0600000000000100", ref kn, ref rsa, ref nonce, ref log));
            Assert.Equal(RETURN_CODE.XML_PARSER_ERROR, RKI.Parse_KeyVerification("IDG", "0009A1", ref kn, ref rsa, ref nonce, ref log));
            // An empty first field is refused here too, as in the live verification test.
            Assert.Equal(RETURN_CODE.XML_PARSER_ERROR, RKI.Parse_KeyVerification("IDG", "00000001B10000", ref kn, ref rsa, ref nonce, ref log));
            // Offline, a reply that does not start with 06 is a parser error, rather than the
            // 0x010A code the live call gave.
            Assert.Equal(RETURN_CODE.XML_PARSER_ERROR, RKI.Parse_KeyVerification("NGA", "15010A", ref kn, ref rsa, ref nonce, ref log));
            // An empty NGA reply gives SPECTRUMPRO_EEPROM_WRITE_FAIL, and a lower-case mode is
            // refused even with no data.
            Assert.Equal(RETURN_CODE.SPECTRUMPRO_EEPROM_WRITE_FAIL, RKI.Parse_KeyVerification("NGA", "", ref kn, ref rsa, ref nonce, ref log));
            Assert.Equal(RETURN_CODE.INVALID_OPERATING_MODE, RKI.Parse_KeyRequest("nga", "", ref kn, ref rsa, ref nonce, ref log));
        }
    }
}
