/*
 * Drives the SMFG calls against a scripted reader and a local signing service, checking the exact
 * hex frames sent, the data handed to the signer and the codes returned. Each test calls Play to
 * pick a reader protocol and queue the replies the reader gives in order, then reads frames back
 * through Sent. A call that finds the queue used up gets no reply. Nonce-signed commands ask for a
 * nonce, sign nonce, serial, command and content, then send the command, the length-prefixed
 * fields and the signature. Setting the service's Users to a list holding only "nobody" makes it
 * refuse signing, and Play clears that again.
 */
using System;
using IDTechSDK;
using Xunit;
using static SelnoLor.Tests.Reader;

namespace SelnoLor.Tests
{
    /// <summary>
    /// Shape shared by the named signed commands, so they can be driven from one table; data, sign
    /// and response come back through the ref parameters.
    /// </summary>
    public delegate RETURN_CODE SignedCommand(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse);

    public class SMFGTests
    {
        const DEVICE_PROTOCOL_Types VP3300 = DEVICE_PROTOCOL_Types.VP3300_USB_HID, DynaMax = DEVICE_PROTOCOL_Types.DYNAMAX_USB_HID;
        const string Nonce = "1122334455667788";
        /// <summary>
        /// Reused as the ref outputs of the calls; xUnit builds a fresh instance for each test, so
        /// nothing carries over between tests.
        /// </summary>
        string data = "", sign = "", response = "";

        [Fact]
        public void GetDeviceCertBothReaders()
        {
            byte[] cert = null;
            // On VP3300 the request is the bare 9200 frame and the certificate is the whole reply.
            Play(VP3300, "3082AABB");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.GetDeviceCert(ref cert));
            Assert.Equal("9200", Sent(0));
            Assert.Equal("3082AABB", H(cert));

            // DynaMax replies carry a six-byte header before the certificate, so
            // 060000000300AABBCC yields AABBCC; the second reply, starting 15, is left for a later
            // call.
            Play(DynaMax, "060000000300AABBCC", "15010A");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.GetDeviceCert(ref cert));
            Assert.Equal("7646320000", Sent(0));
            Assert.Equal("AABBCC", H(cert));
            // A reply starting 15 turns its last two bytes into the return code, so 15010A gives
            // 0x010A.
            Assert.Equal((RETURN_CODE)0x010A, SMFG.GetDeviceCert(ref cert));
            // Both queued replies are used by now, so this call gets none.
            Assert.Equal(RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE, SMFG.GetDeviceCert(ref cert));
        }

        [Fact]
        public void GetDeviceNonceBothReaders()
        {
            byte[] nonce = null;
            Play(VP3300, "0102");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.GetDeviceNonce("3132", ref nonce));
            Assert.Equal("910800", Sent(0));
            Assert.Equal("0102", H(nonce));

            // DynaMax asks with the one-byte frame 12, hands the reply back unchanged, and the
            // string argument appears in neither request.
            Play(DynaMax, "0304");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.GetDeviceNonce("3132", ref nonce));
            Assert.Equal("12", Sent(0));
            Assert.Equal("0304", H(nonce));
        }

        [Fact]
        public void SecureMFGSignsAndTakesRefusal()
        {
            Play(VP3300);
            // It succeeds with no queued reply, and the signature must verify over the exact
            // command bytes passed in.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, SMFG.pki_SecureMFG(B("9101AB"), "SN1", ref sign, ref response));
            Signing.AssertSigned("9101AB", sign);

            // With the service refusing, the call fails and sign holds the service's error text
            // instead of a signature.
            Signing.Service.Users = new[] { "nobody" };
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAILED, SMFG.pki_SecureMFG(B("9101AB"), "SN1", ref sign, ref response));
            Assert.Contains("errorlist", sign);
        }

        [Fact]
        public void SetUTCNonceSignsNonceSerialCommandAndContent()
        {
            // The nonce answers the 910800 request, and the ack answers the signed command.
            Play(VP3300, Nonce, Ack);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.SetUTCNonce("SN1", "AABB", ref data, ref sign, ref response));
            // The signed data is the nonce, then the serial's characters as lowercase hex (SN1
            // becomes 534e31), then command 9101 and the content.
            Assert.Equal(Nonce + "534e31" + "9101" + "AABB", data);
            Signing.AssertSigned(data, sign);
            Assert.Equal("910800", Sent(0));
            // The content goes behind a two-byte length (AABB is two bytes, so 0002), followed by
            // 0100 and the signature.
            Assert.Equal("9101" + "0002AABB" + "0100" + sign, Sent(1));
        }

        [Fact]
        public void SendCommandUsingNonceWithoutContent()
        {
            Play(VP3300, Ack);
            // The nonce 0102 is passed in, so no nonce request is made and the ack is the only
            // reply needed.
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.SMFG_SendCommandUsingNonce(B("91"), B("20"), B("0102"), "SN1", "", ref data, ref sign, ref response));
            // Empty content adds nothing to the data, and the frame leaves out the length field as
            // well.
            Assert.Equal("0102" + "534e31" + "9120", data);
            Assert.Equal("9120" + "0100" + sign, Sent(0));
            Signing.AssertSigned(data, sign);
        }

        [Fact]
        public void NamedSignedCommandsSendTheirCommand()
        {
            // Each named command is paired with the two command bytes its frame must start with.
            var commands = new (SignedCommand, string)[] {
                (SMFG.LoadCertificateNonce, "9102"), (SMFG.DeleteCertNonce, "9103"), (SMFG.SetCRLNonce, "9104"),
                (SMFG.SetParameterNonce, "9112"), (SMFG.SetWhiteListNonce, "9113"), (SMFG.ClearWhitelistNonce, "9114"),
                (SMFG.MasterReset, "9100"), (SMFG.DeleteKeys, "9109"), (SMFG.LoadCertificateTimestamp, "9116") };
            foreach (var (command, code) in commands)
            {
                // Play replaces both the reply script and the sent log, so each pass starts fresh.
                Play(VP3300, Nonce, Ack);
                Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, command("SN1", "AABB", ref data, ref sign, ref response));
                // The last frame is checked, so the loop holds whether or not a command sent a
                // nonce request first.
                string sent = Sent(StandInReader.Sent.Count - 1);
                Assert.Equal(code, sent.Substring(0, 4));
                Assert.EndsWith("0002AABB0100" + sign, sent);
            }
        }

        [Fact]
        public void SignedCommandFailures()
        {
            // Only one nonce reply is queued for this whole DynaMax block, so the order of the
            // calls fixes what each one sees.
            Play(DynaMax, Nonce);
            // The generic nonce path reports INVALID_PROTOCOL. The identical next call gets
            // NO_RESPONSE, which shows the first call used up the queued nonce.
            Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL, SMFG.SMFG_SendCommandNonce(B("91"), B("01"), "SN1", "", ref data, ref sign, ref response));
            Assert.Equal(RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE, SMFG.SMFG_SendCommandNonce(B("91"), B("01"), "SN1", "", ref data, ref sign, ref response));
            Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL, SMFG.SetUTCNonce("SN1", "", ref data, ref sign, ref response));
            // Here LoadCertificateNonce rejects empty content with VALIDATION_FAIL.
            Assert.Equal(RETURN_CODE.RETURN_CODE_VALIDATION_FAIL, SMFG.LoadCertificateNonce("SN1", "", ref data, ref sign, ref response));
            Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL, SMFG.SMFG_SendCommandTimestamp(B("91"), B("15"), "SN1", "", ref data, ref sign, ref response));

            Play(VP3300, Nonce);
            // When signing is refused after the nonce arrives, the call fails and only the nonce
            // request goes out.
            Signing.Service.Users = new[] { "nobody" };
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAILED, SMFG.SetUTCNonce("SN1", "AABB", ref data, ref sign, ref response));
            Assert.Single(StandInReader.Sent);
        }

        [Fact]
        public void SetWhiteListTimeStampSignsTheWindow()
        {
            // The timestamp path needs no nonce, so one ack is all the reader must give.
            Play(VP3300, Ack);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.SetWhiteListTimeStamp("SN1", "AABB", ref data, ref sign, ref response));
            // The window is rebuilt from the same stamp function: now, then 30 days on.
            string window = Window(Utility.getStringTimeStamp);
            Assert.Equal("9115" + window + "AABB", data);
            Signing.AssertSigned(data, sign);
            // In the frame, 000C is the window's length prefix, just as 0002 is the content's.
            Assert.Equal("9115" + "000C" + window + "0002AABB" + "0100" + sign, Sent(0));
        }

        [Fact]
        public void DynaMaxLoadCertificateTimestampSignsTheFrame()
        {
            // The second reply is kept for the failure call further down.
            Play(DynaMax, Ack, "15010A");
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.LoadCertificateTimestamp("SN1", "AABB", ref data, ref sign, ref response));
            // DynaMax lengths put the low byte first, so 0C00 is 12 and 0200 is the 2 bytes of
            // AABB.
            string fields = "0C00" + Window(Utility.getStringDate_NGA) + "0200AABB";
            // The signed data is a header plus the fields, whose byte count 0x12 = 18 is 2 + 12 +
            // 2 + 2.
            Assert.Equal("7646F91200" + fields, data);
            Signing.AssertSigned(data, sign);
            // The sent frame has a different header over the same fields, followed by 0001 and the
            // signature.
            Assert.Equal("7646F91401" + fields + "0001" + sign, Sent(0));

            Assert.Equal((RETURN_CODE)0x010A, SMFG.LoadCertificateTimestamp("SN1", "AABB", ref data, ref sign, ref response));
            // On failure, the response quotes the reply in lowercase hex before the error code.
            Assert.StartsWith("Command Response: 15010a\r\nSMFG Load Certificate Failed Error Code: 0x10A: ", response);
            // On P2 the call fails with VALIDATION_FAIL without needing any reply.
            Play(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_P2);
            Assert.Equal(RETURN_CODE.RETURN_CODE_VALIDATION_FAIL, SMFG.LoadCertificateTimestamp("SN1", "AABB", ref data, ref sign, ref response));
        }

        [Fact]
        public void DynaMaxMasterResetAndDeleteKeysSignTheirFrames()
        {
            // A1A2 answers the nonce request, and the ack answers the signed frame.
            Play(DynaMax, "A1A2", Ack);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.MasterReset("3132", "", ref data, ref sign, ref response));
            Assert.Equal("12", Sent(0));
            // MasterReset supplies its own payload even with empty content. 0800 is its length 8,
            // low byte first, and the header's 0A = 10 counts those two length bytes plus the
            // eight payload bytes.
            Assert.Equal("A1A2" + "33313332" + "76462F0A00" + "08003072020101316D30", data);
            Assert.StartsWith("76462F0C01" + "08003072020101316D30" + "0001", Sent(1));
            // The signature starts at character 34, right after the 10-character header, the
            // 20-character payload and the 4-character 0001.
            Signing.AssertSigned(data, Sent(1).Substring(34));
            // On success, response is the ack reply as hex.
            Assert.Equal("0600", response);

            Play(DynaMax, "A1A2", "15010A");
            // Both frames still go out; the reader refuses the signed one with 15010A.
            Assert.Equal((RETURN_CODE)0x010A, SMFG.DeleteKeys("3132", "", ref data, ref sign, ref response));
            // DeleteKeys has no payload, so its header ends 0000 and the signature in the sent
            // frame starts at character 14.
            Assert.Equal("A1A2" + "33313332" + "7646410000", data);
            Assert.StartsWith("7646410201" + "0001", Sent(1));
            Signing.AssertSigned(data, Sent(1).Substring(14));
        }

        [Fact]
        public void SetAndRemoveCRL()
        {
            Play(VP3300, Ack, Ack);
            // Each entry is sent behind its own two-byte length, in order, all in one frame with
            // no nonce.
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.SMFG_SetCRL(new[] { "AABB", "CC" }, ref response));
            Assert.Equal("9104" + "0002AABB" + "0001CC", Sent(0));
            Assert.Equal("Successfully signed command 91-04\r\n", response);
            // RemoveCRL sends its entries the same way under 9105.
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.SMFG_RemoveCRL(new[] { "AABB" }, ref response));
            Assert.Equal("9105" + "0002AABB", Sent(1));
        }

        [Fact]
        public void CRLFailures()
        {
            Play(VP3300);
            // An empty entry is rejected before anything is sent, with a different code for Set
            // than for Remove.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DKI_PARAMETER_ERROR, SMFG.SMFG_SetCRL(new[] { "" }, ref response));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAILED, SMFG.SMFG_RemoveCRL(new[] { "" }, ref response));
            // An entry starting with "Error:" is treated as a failure rather than as hex to send.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAILED, SMFG.SMFG_SetCRL(new[] { "Error: refused" }, ref response));
            Assert.Empty(StandInReader.Sent);
            Play(DynaMax);
            Assert.Equal(RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL, SMFG.SMFG_SetCRL(new[] { "AA" }, ref response));
        }

        [Fact]
        public void GetCAAndSubCACerts()
        {
            byte[] cert = null;
            Play(DynaMax, "0600AA", "0600BB");
            // Unlike GetDeviceCert, the whole reply, including its 0600, comes back as the
            // certificate.
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.GetCACert(3000, ref cert, ref response));
            Assert.Equal("76463401000F", Sent(0));
            Assert.Equal("0600AA", H(cert));
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMFG.GetSubCACert(3000, ref cert, ref response));
            // The sub-CA request differs from the CA request only in its last byte.
            Assert.Equal("76463401000D", Sent(1));
            Play(VP3300);
            // On VP3300 the call fails validation without needing any reply.
            Assert.Equal(RETURN_CODE.RETURN_CODE_VALIDATION_FAIL, SMFG.GetCACert(3000, ref cert, ref response));
        }

        [Fact]
        public void StartSecureTaskSendsItsFrame()
        {
            Play(VP3300, Ack);
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, SMFG.StartSecureTask(ref response));
            Assert.Equal("5669564F7465636832001200000100B8CA", Sent(0));
            // With no reply left, the call fails and the response carries error code 0xF001.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_FAILED, SMFG.StartSecureTask(ref response));
            Assert.StartsWith("Command failed. Error Code: 0xF001", response);
        }
    }
}
