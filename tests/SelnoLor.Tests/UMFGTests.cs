/*
 * Checks the UMFG calls on the P2 and WinSCard readers against the scripted reader, comparing each
 * sent frame and the codes built from the queued replies. The same call often sends a different
 * frame on each protocol, and some calls return NOT_SUPPORT_ERR on one of the two. Replies are
 * used up in order, so a test's later calls see only what earlier calls left in the queue.
 */
using System;
using IDTechSDK;
using Xunit;
using static SelnoLor.Tests.Reader;

namespace SelnoLor.Tests
{
    public class UMFGTests
    {
        const DEVICE_PROTOCOL_Types P2 = DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_P2, WinSCard = DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_WINSCARD;
        /// <summary>
        /// Ten bytes long, so WinSCard's length byte for it is 0A.
        /// </summary>
        const string Cert = "30820102030405060708";
        string response = "";

        [Fact]
        public void ResetAndInitialise()
        {
            Play(P2, Ack, Ack);
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.DeviceReset(B("0102")));
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.SMFG_MasterReset(B("03")));
            // Each argument is sent as given behind its two command bytes.
            Assert.Equal(new[] { "90000102", "910003" }, StandInReader.Sent.ConvertAll(H));

            Play(WinSCard, Ack, Ack);
            // A null reset argument is accepted on WinSCard.
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.DeviceReset(null));
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.InitializeDevice());
            // The date enters the frame as its decimal digits, two to a byte, and the whole frame
            // is 16 bytes (32 hex characters).
            Assert.Equal("7646F00B000100010600" + DateTime.UtcNow.ToString("yyMMdd"), Sent(1).Substring(0, 26));
            Assert.Equal(32, Sent(1).Length);
            // P2's master reset is not supported on WinSCard.
            Assert.Equal(RETURN_CODE.NOT_SUPPORT_ERR, UMFG.SMFG_MasterReset(B("03")));
        }

        [Fact]
        public void SetRTCSendsTheDate()
        {
            string date = "";
            Play(P2, Ack);
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.SetRTC(ref date));
            DateTime now = DateTime.UtcNow;
            Assert.Equal(16, Sent(0).Length);
            // SetRTC writes year, month and day as plain binary bytes, so month 12 is 0C here but
            // 12 in InitializeDevice's frame.
            Assert.EndsWith(string.Format("14{0:X2}{1:X2}{2:X2}", now.Year % 100, now.Month, now.Day), Sent(0));
            Assert.StartsWith("9001", Sent(0));
        }

        [Fact]
        public void ActivateDeviceSecurityBothReaders()
        {
            byte[] csk = null;
            // Three replies for three calls: a success with two length-prefixed fields, an error,
            // then a header with no fields.
            Play(P2, "060000000000" + "0200AABB" + "0300112233", "15010A", "060000000000");
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.ActivateDeviceSecurity(ref csk));
            Assert.Equal("900200", Sent(0));
            // The key is the second field, 112233, whose 0300 gives its three-byte length with the
            // low byte first.
            Assert.Equal("112233", H(csk));
            // A reply starting 15 becomes its trailing code, 0x010A.
            Assert.Equal((RETURN_CODE)0x010A, UMFG.ActivateDeviceSecurity(ref csk));
            // A success header with no fields yields CMD_RESPONSE_ERR.
            Assert.Equal(RETURN_CODE.CMD_RESPONSE_ERR, UMFG.ActivateDeviceSecurity(ref csk));

            Play(WinSCard, "060000000000" + "3082CAFE");
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.ActivateDeviceSecurity(ref csk));
            Assert.StartsWith("7646F48C028A02308202863082016E", Sent(0));
            // On WinSCard the key is everything after the six-byte header.
            Assert.Equal("3082CAFE", H(csk));
        }

        [Fact]
        public void LoadCertificateBothReaders()
        {
            Play(P2, Ack);
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.LoadCertificate(B(Cert)));
            Assert.Equal("9003" + Cert, Sent(0));
            Play(WinSCard, Ack, "0700");
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.LoadCertificate(B(Cert)));
            // WinSCard's header carries the certificate's length, 0A for its ten bytes.
            Assert.Equal("7646F50A00" + Cert, Sent(0));
            // A 0700 reply counts as a response error.
            Assert.Equal(RETURN_CODE.CMD_RESPONSE_ERR, UMFG.NGA_LoadCertificate(B(Cert)));
            // A two-byte certificate is rejected as an invalid parameter.
            Assert.Equal(RETURN_CODE.INVALID_PARAM_ERR, UMFG.NGA_LoadCertificate(B("3082")));
        }

        [Fact]
        public void ValidateCertTreeBothReaders()
        {
            Play(WinSCard, Ack, "15010A");
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.ValidateCertTree(ref response, 0));
            Assert.Equal("7646F60000", Sent(0));
            // The 15010A reply becomes code 0x010A, and the call after it gets no reply.
            Assert.Equal((RETURN_CODE)0x010A, UMFG.ValidateCertTree(ref response, 0));
            Assert.Equal(RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE, UMFG.ValidateCertTree(ref response, 0));
            Play(P2, Ack);
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.ValidateCertTree(ref response, 0));
            Assert.Equal("900400", Sent(0));
            Play(DEVICE_PROTOCOL_Types.VP3300_USB_HID);
            Assert.Equal(RETURN_CODE.NOT_SUPPORT_ERR, UMFG.ValidateCertTree(ref response, 0));
        }

        [Fact]
        public void LockAndSecureTask()
        {
            Play(P2, Ack, Ack, Ack);
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.ActivateLock());
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.StartSecureTask(ref response));
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.EndSecureTask(ref response));
            // The start and end frames differ in one byte just before their last two.
            Assert.Equal(new[] { "900500", "5669564F74656368320090070001008FB4", "5669564F74656368320090070001019F95" }, StandInReader.Sent.ConvertAll(H));
            // With the queue empty, StartSecureTask fails and the response begins with an error
            // message.
            Assert.Equal(RETURN_CODE.CMD_RESPONSE_ERR, UMFG.StartSecureTask(ref response));
            Assert.StartsWith("Error encounterred.", response);
            Play(WinSCard);
            Assert.Equal(RETURN_CODE.NOT_SUPPORT_ERR, UMFG.ActivateLock());
        }

        [Fact]
        public void SetSerialNumberBothReaders()
        {
            Play(WinSCard, Ack);
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.SetSerialNumber("1234567890"));
            // The serial's characters go out as hex, behind 0A for its ten characters.
            Assert.Equal("7246F10A00" + "31323334353637383930", Sent(0));
            Play(P2, Ack);
            Assert.Equal(RETURN_CODE.NO_ERROR, UMFG.SetSerialNumber("AB12"));
            // On P2 the serial has no length byte.
            Assert.Equal("9010" + "41423132", Sent(0));
        }
    }
}
