// Stand-in for the card reader SDK (IDTechSDK) and the reader behind it. No reader is attached
// here: whoever plays the reader (a test, the example) sets StandInReader.Protocol and queues the
// reader's replies; every send records what it put on the wire in StandInReader.Sent and answers
// with the next queued reply. Only the members that src/ calls are here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace IDTechSDK
{
    public enum RETURN_CODE
    {
        NO_ERROR = 0,
        DEVICE_SUCCESS = 0,
        RETURN_CODE_DO_SUCCESS = 0,
        RETURN_CODE_FAIL_DEVICE_NO_RESPONSE = 0xF001,
        RETURN_CODE_DO_FAILED,
        RETURN_CODE_DO_NOTHING,
        RETURN_CODE_ERROR,
        RETURN_CODE_ERR_INVALID_PARAMETER,
        RETURN_CODE_DKI_PARAMETER_ERROR,
        RETURN_CODE_INVALID_PROTOCOL,
        RETURN_CODE_VALIDATION_FAIL,
        BUFFER_UNDERRUN_ERR,
        CMD_MANAGE_CERTIFICATE_ERR,
        CMD_RESPONSE_ERR,
        FAIL_ERR,
        INVALID_OPERATING_MODE,
        INVALID_PARAMETER,
        INVALID_PARAM_ERR,
        NOT_SUPPORT_ERR,
        SPECTRUMPRO_EEPROM_WRITE_FAIL,
        XML_NULL_NODE_POINTER,
        XML_PARSER_ERROR,
        XML_UNKNOWN_ERROR,
    }

    public enum DEVICE_PROTOCOL_Types
    {
        PROTOCOL_IDGENERATION,
        DEVICE_PROTOCOL_P2,
        DEVICE_PROTOCOL_WINSCARD,
        VP3300_USB_HID,
        DYNAMAX_USB_HID,
        IDT_DEVICE_AUDIO_JACK,
    }

    /// <summary>
    /// The reader's side: what it speaks, what it will answer, and what it was sent.
    /// </summary>
    public static class StandInReader
    {
        public static DEVICE_PROTOCOL_Types Protocol;
        public static Queue<byte[]> Replies = new Queue<byte[]>();
        public static List<byte[]> Sent = new List<byte[]>();

        /// <summary>
        /// A fresh reader that speaks protocol and will answer with replies, in order.
        /// </summary>
        public static void Play(DEVICE_PROTOCOL_Types protocol, params byte[][] replies)
        {
            Protocol = protocol;
            Replies = new Queue<byte[]>(replies);
            Sent.Clear();
        }

        internal static RETURN_CODE Send(byte[] wire, ref byte[] response)
        {
            Sent.Add(wire ?? new byte[0]);
            if (Replies.Count == 0) return RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE;
            response = Replies.Dequeue();
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
    }

    public class Common
    {
        /// <summary>
        /// The bytes of hex text in either case; null when the text is not whole pairs of hex
        /// digits.
        /// </summary>
        public static byte[] getByteArray(string hex)
        {
            if (hex == null || hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit)) return null;
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }

        public static string getHexStringFromBytes(byte[] bytes)
        {
            if (bytes == null) return "";
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        public static string hexStringToString(string hex)
        {
            byte[] bytes = getByteArray(hex);
            return bytes == null ? "" : new string(bytes.Select(b => (char)b).ToArray());
        }

        public static string stringToHexString(string text)
        {
            return string.Concat(text.Select(c => ((byte)c).ToString("X2")));
        }
    }

    public class errorCode
    {
        public static string getErrorString(RETURN_CODE code)
        {
            if (Enum.IsDefined(typeof(RETURN_CODE), code)) return code.ToString();
            return "Device status 0x" + ((ushort)code).ToString("X4");
        }
    }

    public class IDT_Device
    {
        static readonly IDT_Device controller = new IDT_Device();

        public static IDT_Device SharedController { get { return controller; } }
        public static IDT_Device sharedController { get { return controller; } }

        public static DEVICE_PROTOCOL_Types getProtocolType()
        {
            return StandInReader.Protocol;
        }

        /// <summary>
        /// Records command, subcommand and data bytes.
        /// </summary>
        public RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse)
        {
            byte[] wire = new byte[] { command, subCommand }.Concat(data ?? new byte[0]).ToArray();
            return StandInReader.Send(wire, ref response);
        }

        /// <summary>
        /// Records the serial bytes; the reply is the nonce.
        /// </summary>
        public RETURN_CODE device_getNonce(byte[] serialNumber, ref byte[] nonce)
        {
            return StandInReader.Send(serialNumber, ref nonce);
        }

        public RETURN_CODE ws_initializeDevice()
        {
            byte[] response = null;
            return StandInReader.Send(null, ref response);
        }

        public RETURN_CODE device_sendDataCommand_ext(string command, bool calcLRC, ref byte[] response, int timeout, bool noResponse)
        {
            return StandInReader.Send(Common.getByteArray(command), ref response);
        }
    }

    public class IDT_SpectrumPro
    {
        public static IDT_Device SharedController { get { return IDT_Device.SharedController; } }
    }

    public class IDTechComm
    {
        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool waitResponse, int timeout)
        {
            return StandInReader.Send(command, ref response);
        }
    }
}
