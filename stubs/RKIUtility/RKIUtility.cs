// Replacement for the RKI utility library (RKIUtility): the command builders and reply parsers
// that src/ calls, written from their callers. Hex out is upper case; every builder returns false
// when a field is null or not whole hex pairs.
using System;
using System.Collections.Generic;
using IDTechSDK;

namespace RKIUtility
{
    public class CommandHelper
    {
        /// <summary>
        /// IDG data: each field's bytes preceded by their count as two bytes, big-endian.
        /// </summary>
        public bool create_IDGCommandString(string[] fields, ref string command, ref string strResponse)
        {
            List<byte> data = new List<byte>();
            foreach (string field in fields)
            {
                byte[] bytes = Common.getByteArray(field);
                if (bytes == null)
                {
                    strResponse = "Field is not hex: " + field;
                    return false;
                }
                data.Add((byte)(bytes.Length >> 8));
                data.Add((byte)bytes.Length);
                data.AddRange(bytes);
            }
            command = Common.getHexStringFromBytes(data.ToArray()).ToUpper();
            return true;
        }
    }

    public class RKI
    {
        /// <summary>
        /// Command byte, 0x46, subcommand byte, the length of the rest as two bytes little-endian,
        /// then each field as a two-byte little-endian length and its bytes.
        /// </summary>
        public bool createCommandString(string[] fields, string cmd, string sub, ref string command)
        {
            List<byte> rest = new List<byte>();
            foreach (string field in fields ?? new string[0])
            {
                byte[] bytes = Common.getByteArray(field);
                if (bytes == null) return false;
                rest.Add((byte)bytes.Length);
                rest.Add((byte)(bytes.Length >> 8));
                rest.AddRange(bytes);
            }
            List<byte> frame = new List<byte> { Convert.ToByte(cmd, 16), 0x46, Convert.ToByte(sub, 16), (byte)rest.Count, (byte)(rest.Count >> 8) };
            frame.AddRange(rest);
            command = Common.getHexStringFromBytes(frame.ToArray()).ToUpper();
            return true;
        }

        public bool createSignCommandString(string[] fields, string cmd, string sub, ref string dataToSign)
        {
            return createCommandString(fields, cmd, sub, ref dataToSign);
        }

        public bool createSignCommandStringWithSignData(string[] fields, string cmd, string sub, ref string frame, string signature)
        {
            List<string> signedFields = new List<string>(fields ?? new string[0]) { signature };
            return createCommandString(signedFields.ToArray(), cmd, sub, ref frame);
        }

        public bool cmdStringKeyRequest(string nonce, ref string cmd)
        {
            return createCommandString(new[] { nonce }, "0x76", "0x35", ref cmd);
        }

        public bool cmdStringSetKey(string KN, string AP, string KB, string KA, string nonce, string SC, ref string cmd)
        {
            return createCommandString(new[] { KN, AP, KB, KA, nonce, SC }, "0x76", "0x36", ref cmd);
        }

        public bool cmdStringKeyVerification(string nonce, ref string cmd)
        {
            return createCommandString(new[] { nonce }, "0x76", "0x37", ref cmd);
        }

        public bool cmdStringSetKeyIDG(string KN, string AP, string KB, string KA, string nonce, string SC, ref string cmd, ref string log)
        {
            return new CommandHelper().create_IDGCommandString(new[] { KN, AP, KB, KA, nonce, SC }, ref cmd, ref log);
        }

        public bool cmdStringKeyVerificationIDG(string nonce, ref string cmd, ref string log)
        {
            return new CommandHelper().create_IDGCommandString(new[] { nonce }, ref cmd, ref log);
        }

        public bool parseSetKeys(byte[] reply)
        {
            return reply != null && reply.Length >= 2 && reply[0] == 0x06;
        }

        /// <summary>
        /// An ACK reply whose three fields (ASN.1, nonce, signature) start at offset 6, each with
        /// a two-byte little-endian length.
        /// </summary>
        public bool parseKeyVerification(byte[] reply, ref byte[] asn, ref byte[] nonce, ref byte[] sign)
        {
            if (!parseSetKeys(reply)) return false;
            byte[][] found = new byte[3][];
            int pos = 6;
            for (int i = 0; i < 3; i++)
            {
                if (pos + 2 > reply.Length) return false;
                int len = reply[pos] + (reply[pos + 1] << 8);
                if (pos + 2 + len > reply.Length) return false;
                found[i] = new byte[len];
                Array.Copy(reply, pos + 2, found[i], 0, len);
                pos += 2 + len;
            }
            asn = found[0];
            nonce = found[1];
            sign = found[2];
            return true;
        }
    }
}
