/*
 * Exercises the SMSG calls on the audio-jack reader, using the same scripted reader and signing
 * service as the SMFG tests. Already-signed calls send each given entry behind a two-byte length
 * in a single frame. Nonce calls ask with the one-byte 12 request, sign nonce, serial, command and
 * content, and send the command, the content and the signature. Unlike SMFG, a signing refusal
 * here comes back as FAIL_DEVICE_NO_RESPONSE, while the VP3300 and DynaMax readers get DO_NOTHING.
 */
using System;
using IDTechSDK;
using Xunit;
using static SelnoLor.Tests.Reader;

namespace SelnoLor.Tests
{
    public class SMSGTests
    {
        const DEVICE_PROTOCOL_Types AudioJack = DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK;
        string data = "", sign = "", response = "";

        [Fact]
        public void SendAlreadySignedCommands()
        {
            // One ack is queued per call, and all four frames are compared at once in the order
            // they were sent.
            Play(AudioJack, Ack, Ack, Ack, Ack);
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMSG.SMSG_ActivatedRemoval(new[] { "AABB" }, ref response));
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMSG.SMSG_SetMSRWhitelist(new[] { "AABB" }, ref response));
            // The whitelist clear sends its bytes as given, with no length prefix.
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMSG.SMSG_ClearMSRWhitelist(B("0102")));
            // Entries keep their given order, each behind its own length.
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMSG.SMSG_SetWhitelist(new[] { "CC", "AABB" }, ref response));
            Assert.Equal(new[] { "93000002AABB", "93010002AABB", "93020102", "93030001CC0002AABB" }, StandInReader.Sent.ConvertAll(H));
        }

        [Fact]
        public void AlreadySignedCommandFailures()
        {
            Play(AudioJack);
            // An empty entry is refused as having no signature, and nothing is sent.
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERROR, SMSG.SMSG_SetWhitelist(new[] { "" }, ref response));
            Assert.Equal("No signature found.", response);
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERROR, SMSG.SMSG_ActivatedRemoval(new[] { "Error: refused" }, ref response));
            Assert.Empty(StandInReader.Sent);
            Play(DEVICE_PROTOCOL_Types.VP3300_USB_HID);
            // On VP3300 the call does nothing and returns DO_NOTHING.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_NOTHING, SMSG.SMSG_ClearMSRWhitelist(B("01")));
        }

        [Fact]
        public void SecureMSGSignsAndTakesRefusal()
        {
            Play(AudioJack);
            // This call only signs, and the signature must verify over the exact bytes passed in.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, SMSG.pki_SecureMSG(B("9305AB"), ref sign));
            Signing.AssertSigned("9305AB", sign);

            Signing.Service.Users = new[] { "nobody" };
            // A refusal maps to FAIL_DEVICE_NO_RESPONSE here, with the service's error text left
            // in sign.
            Assert.Equal(RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE, SMSG.pki_SecureMSG(B("9305AB"), ref sign));
            Assert.Contains("errorlist", sign);
        }

        [Fact]
        public void SetUTCNonceSignsNonceSerialCommandAndContent()
        {
            Play(AudioJack, "0304", Ack);
            // The serial 3132 enters the data as its characters' hex, 33313332, and the lowercase
            // content aabb comes out uppercased.
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMSG.SetUTCNonce("3132", "aabb", ref data, ref sign, ref response));
            Assert.Equal("12", Sent(0));
            Assert.Equal("0304" + "33313332" + "9305" + "AABB", data);
            Signing.AssertSigned(data, sign);
            Assert.Equal("9305" + "0002AABB" + "0100" + sign, Sent(1));
        }

        [Fact]
        public void NamedNonceCommandsSendTheirCommand()
        {
            var commands = new (SignedCommand, string)[] { (SMSG.ActivateRemovalNonce, "9300"), (SMSG.SetWhiteListNonce, "9303"), (SMSG.ClearWhiteListNonce, "9304") };
            foreach (var (command, code) in commands)
            {
                Play(AudioJack, "0304", Ack);
                Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, command("3132", "", ref data, ref sign, ref response));
                // Empty content drops the length field, so the frame is just the command, 0100 and
                // the signature.
                Assert.Equal(code + "0100" + sign, Sent(1));
            }
        }

        [Fact]
        public void NonceCommandFailures()
        {
            Play(AudioJack);
            // With no nonce reply, the call fails with NO_RESPONSE.
            Assert.Equal(RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE, SMSG.SetWhiteListNonce("3132", "", ref data, ref sign, ref response));
            Play(AudioJack, "0304");
            Signing.Service.Users = new[] { "nobody" };
            // A refusal after the nonce gives the same code, and only the nonce request went out.
            Assert.Equal(RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE, SMSG.SetWhiteListNonce("3132", "", ref data, ref sign, ref response));
            Assert.Single(StandInReader.Sent);
            Play(DEVICE_PROTOCOL_Types.DYNAMAX_USB_HID, "0304");
            // On DynaMax nothing is sent, not even the nonce request.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_NOTHING, SMSG.SMSG_SendCommandNonce(B("93"), B("05"), "3132", "", ref data, ref sign, ref response));
            Assert.Empty(StandInReader.Sent);
        }

        [Fact]
        public void SendCommandTimestampSignsTheWindow()
        {
            Play(AudioJack, Ack);
            // Timestamp signing needs no nonce, so a single ack is enough.
            Assert.Equal(RETURN_CODE.DEVICE_SUCCESS, SMSG.SMSG_SendCommandTimestamp(B("93"), B("06"), "AABB", ref data, ref sign, ref response));
            string window = Window(Utility.getStringTimeStamp);
            Assert.Equal("9306" + window + "AABB", data);
            Signing.AssertSigned(data, sign);
            Assert.Equal("9306" + "000C" + window + "0002AABB" + "0100" + sign, Sent(0));

            Play(AudioJack, Ack);
            Signing.Service.Users = new[] { "nobody" };
            // When signing is refused, no frame goes out at all.
            Assert.Equal(RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE, SMSG.SMSG_SendCommandTimestamp(B("93"), B("06"), "AABB", ref data, ref sign, ref response));
            Assert.Empty(StandInReader.Sent);
        }
    }
}
