/*
 * Runs a four-step key exchange with a connected device: certificate upload, key request, set keys
 * and key verification. The RKI_ methods ask IDT_Device.getProtocolType() which protocol is in
 * use. On IDGENERATION they send command 0x92 with subcommands 0x01 to 0x04; on any other protocol
 * they frame the bytes themselves or build them with RKIUtility.RKI, then send through IDTechComm
 * or RunCommand. The Create_ and Parse_ methods build the same commands and read the same replies
 * offline, as hex strings, for a protocol named "IDG" or "NGA" by the caller. Replies carry three
 * fields, each behind a 2-byte length: big-endian from offset 0 on IDG, little-endian from offset
 * 6 on NGA. hasLengthPrefixedFields checks those bounds before any slicing. The methods keep no
 * state between calls, so the caller must carry values such as the nonces from one step to the
 * next.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using IDTechSDK;

namespace SelnoLor
{
    /// <summary>
    /// A holder for static helpers only; it declares no fields, so each call stands alone.
    /// </summary>
    public class RKI
    {
        /// <summary>
        /// Loads the bytes with X509Certificate2, which throws on input it cannot parse. It keeps
        /// the raw data of the authority key identifier extension and compares it byte for byte
        /// with two tables. The result is false only on an exact match with prodCert; a testCert
        /// match, any other value, or a certificate without the extension all return true.
        /// </summary>
        public static bool isTestCert(byte[] certCSK)
        {
            X509Certificate2 cert = new X509Certificate2(certCSK);
            string strPublicKey = cert.GetPublicKeyString();
            // SequenceEqual needs both the same length and the same bytes, so a longer or shorter
            // encoding of the same identifier counts as no match.
            byte[] prodCert = {  0x30 , 0x16 , 0x80 , 0x14 , 0x01 , 0xF4 , 0xB3 , 0xDF , 0x26 , 0x56 , 0x2F , 0x5F , 0x55 , 0x0D , 0x89 , 0x38 , 0x1D , 0x2F , 0x72 , 0xC3 , 0x14 , 0x2D , 0x3C , 0x8B };
            byte[] testCert = { 0x30, 0x16, 0x80, 0x14, 0x23, 0x24, 0xEE, 0xE5, 0x18, 0x00, 0x05, 0xD7, 0x68, 0x56, 0x8E, 0xFF, 0xF2, 0xB5, 0xDC, 0x0E, 0x63, 0x6B, 0xCE, 0xA6 };
            // Starts empty so that a certificate lacking the extension matches neither table and
            // falls through to the default.
            byte[] exts = new byte[0];
            foreach (X509Extension ext in cert.Extensions)
            {
                // Picked by OID value: the friendly name is empty on Mono and translated on Windows.
                switch (ext.Oid.Value)
                {
                    // Each matching extension overwrites exts, so if the OID appears more than
                    // once the last one decides the result.
                    case "2.5.29.35":
                        exts = ext.RawData;
                        break;
                }
            }
            bool isTest = true; //Default
            // The else-if assigns the same value as the default, so only a prodCert match can
            // change the result.
            if (prodCert.SequenceEqual(exts)) isTest = false;
            else if (testCert.SequenceEqual(exts)) isTest = true;
            return isTest;
        }

        /// <summary>
        /// Send public certificates to the device as part of the RKI process.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE RKI_SendCertificates(byte[] rkmsCEK, byte[] rkmsCSK, ref byte[] response)
        {
            // Sends both certificates in one command. On IDGENERATION the device reply goes into
            // response. On other protocols the reply is only checked, and response is never
            // touched.
            byte[] output = new byte[1];
            byte[] command = new byte[1];
            // Each certificate must be non-null and at least 10 bytes long, otherwise
            // INVALID_PARAMETER is returned before any device I/O.
            if (rkmsCEK == null) return RETURN_CODE.INVALID_PARAMETER;
            else if (rkmsCEK.Length < 10) return RETURN_CODE.INVALID_PARAMETER;
            else if (rkmsCSK == null) return RETURN_CODE.INVALID_PARAMETER;
            else if (rkmsCSK.Length < 10) return RETURN_CODE.INVALID_PARAMETER;

            int certCEKLength = rkmsCEK.Length;
            int certCSKLength = rkmsCSK.Length;
            // IDG layout: CEK length high byte then low byte, the CEK, then the same for the CSK.
            // Example: a 300-byte CEK gives 0x01 0x2C. Only two bytes hold each length, so a
            // length above 65535 loses its high bits.
            command = new byte[4 + certCEKLength + certCSKLength];
            command[0] = (byte)((certCEKLength >> 8) & 0xFF);
            command[1] = (byte)(certCEKLength & 0xFF);
            Array.Copy(rkmsCEK, 0, command, 2, certCEKLength);
            command[2 + certCEKLength] = (byte)((certCSKLength >> 8) & 0xFF);
            command[3 + certCEKLength] = (byte)(certCSKLength & 0xFF);
            Array.Copy(rkmsCSK, 0, command, 4 + certCEKLength, certCSKLength);

            RETURN_CODE Return = RETURN_CODE.XML_UNKNOWN_ERROR;
            // The protocol picks both the framing and the transport. The IDG payload built above
            // is used only on the IDGENERATION branch; the other branch builds a new array.
            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
            if (protocol != DEVICE_PROTOCOL_Types.PROTOCOL_IDGENERATION)
            {
                // Non-IDG framing: three fixed header bytes, a little-endian count of every byte
                // after the first five, then each certificate behind its own little-endian length.
                // Example: CEK 300 and CSK 200 give 509 bytes; the count is 504 = 0xF8 0x01, and
                // the CEK length is 0x2C 0x01.
                command = new byte[9 + certCEKLength + certCSKLength];
                command[0] = 0x76;
                command[1] = 0x46;
                command[2] = 0x33;
                command[3] = (byte)((command.Length - 5) & 0xFF);
                command[4] = (byte)(((command.Length - 5) >> 8) & 0xFF);
                command[5] = (byte)(certCEKLength & 0xFF);
                command[6] = (byte)(certCEKLength >> 8);
                Array.Copy(rkmsCEK, 0, command, 7, certCEKLength);
                command[7 + certCEKLength] = (byte)(certCSKLength & 0xFF);
                command[8 + certCEKLength] = (byte)(certCSKLength >> 8);
                Array.Copy(rkmsCSK, 0, command, 9 + certCEKLength, certCSKLength);
                
                if (command.Length < 2) return RETURN_CODE.XML_NULL_NODE_POINTER;

                // Waits up to 10000 ms. A transport failure code is returned unchanged, before the
                // reply is inspected.
                Return = IDTechComm.sendCommand(command, ref output, true, 10000);
                if (Return != RETURN_CODE.DEVICE_SUCCESS) return Return;

                // A reply of at least 2 bytes starting with 6 is success. Otherwise, a reply
                // starting with 0x15 and 3, 6 or 7 bytes long carries a device code in bytes 1 and
                // 2, high byte first. Example: 15 01 02 becomes 0x0102, cast to RETURN_CODE. Any
                // other reply gives XML_UNKNOWN_ERROR.
                if ((output.Length < 2) || (output[0] != 6))
                {
                    if (((output.Length == 3) || (output.Length == 6) || (output.Length == 7)) && (output[0] == 0x15))
                        return (RETURN_CODE)((output[1] << 8) + output[2]);
                    return RETURN_CODE.XML_UNKNOWN_ERROR;
                }
            }
            else
            {
                // Uses command 0x92 and subcommand 0x01 with a 30 s timeout. The code returned by
                // the call is passed back without looking at the reply bytes.
                int timeout = 30000;
                Return = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x92, 0x01, command, ref response, timeout, false);
            }
            return Return;
        }


        /// <summary>
        /// Send Key Request.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE RKI_KeyRequest(string nonce_rkms, ref byte[] maxkey, ref byte[] sign1, ref byte[] nonce_device, ref string responselog)
        {
            // Sends the nonce and, on success, splits the reply into maxkey, nonce_device and
            // sign1, which come in that order in the reply. responselog describes the outcome. The
            // out arrays are replaced only when parsing proceeds.
            string strCommand = "";
            byte[] output = new byte[1];
            byte[] data = new byte[1];
            int timeout = 15000;
            RKIUtility.RKI rki = new RKIUtility.RKI();

            RETURN_CODE Return;
            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
            responselog = "";
            // The nonce hex string is converted to bytes and sent as 0x92/0x02. The reply hex is
            // logged whatever the return code is.
            if (protocol == DEVICE_PROTOCOL_Types.PROTOCOL_IDGENERATION)
            {
                timeout = 30000;
                data = Common.getByteArray(nonce_rkms);
                Return = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x92, 0x02, data, ref output, timeout, false);
                strCommand = Common.getHexStringFromBytes(output).ToUpper();
                responselog = "Key Request Device returned:   \r\n";
                responselog += strCommand + "\r\n";
                // Checks for three big-endian length-prefixed fields from offset 0 before any
                // indexing. A reply that is too short turns success into XML_PARSER_ERROR, so the
                // slicing below cannot run past the end.
                if ((Return == RETURN_CODE.DEVICE_SUCCESS) && !hasLengthPrefixedFields(output, 0, 3, true)) Return = RETURN_CODE.XML_PARSER_ERROR;
                if (Return == RETURN_CODE.DEVICE_SUCCESS)
                {
                    int tmpLength = 0;
                    // Example reply 00 02 AA BB 00 01 CC 00 01 DD gives maxkey AA BB, nonce_device
                    // CC and sign1 DD. Each length is read high byte first, and each field starts
                    // right after its length bytes.
                    maxkey = new byte[output[1] + output[0] * 256];
                    int maxKeyLength = maxkey.Length;
                    tmpLength = maxKeyLength;
                    nonce_device = new byte[output[3 + tmpLength] + output[2 + tmpLength] * 256];
                    int nonce_deviceLength = nonce_device.Length;
                    tmpLength = maxKeyLength + nonce_deviceLength;
                    sign1 = new byte[output[5 + tmpLength] + output[4 + tmpLength] * 256];
                    Array.Copy(output, 2, maxkey, 0, maxkey.Length);
                    Array.Copy(output, 4 + maxkey.Length, nonce_device, 0, nonce_device.Length);
                    Array.Copy(output, 6 + maxkey.Length + nonce_device.Length, sign1, 0, sign1.Length);
                    if (output.Length == 0)
                    {
                        Return = RETURN_CODE.XML_PARSER_ERROR;
                    }
                }
            }
            else
            {
                // On the other protocols RKIUtility builds the command hex from the nonce. That
                // hex is converted and sent with a 10 s timeout.
                bool success = rki.cmdStringKeyRequest(nonce_rkms, ref strCommand);
                data = Common.getByteArray(strCommand);
                Return = IDTechComm.sendCommand(data, ref output, true, 10000);
                // The Error line is appended whatever Return is, so a successful exchange also
                // logs an Error line with the text for the success code.
                if (Return != RETURN_CODE.DEVICE_SUCCESS) responselog = "Key request failed.   \r\n";
                responselog += "Error: 0x" + string.Format("{0:X}", (ushort)Return) + ": " + errorCode.getErrorString(Return) + "\r\n";
                // Uses the same reply test as the certificate upload: at least 2 bytes starting
                // with 6 means success, and the branch for it does nothing.
                if ((output.Length >= 2) && (output[0] == 6))
                {
                    // Success
                } else
                {
                    // XML_UNKNOWN_ERROR replaces only a success code, so a transport failure keeps
                    // its own code. The log is then rewritten with the final code.
                    if (((output.Length == 3) || (output.Length == 6) || (output.Length == 7)) && (output[0] == 0x15))
                        Return = (RETURN_CODE)((output[1] << 8) + output[2]);
                    else if (Return == RETURN_CODE.DEVICE_SUCCESS)
                        Return = RETURN_CODE.XML_UNKNOWN_ERROR;
                    responselog = ("Key request failed.   \r\n");
                    responselog += "Error: 0x" + string.Format("{0:X}", (ushort)Return) + ": " + errorCode.getErrorString(Return) + "\r\n";
                }
                // On this path the fields start at offset 6 and use little-endian lengths, so
                // bytes 0 to 5 of the reply are skipped.
                if ((Return == RETURN_CODE.DEVICE_SUCCESS) && !hasLengthPrefixedFields(output, 6, 3, false)) Return = RETURN_CODE.XML_PARSER_ERROR;
                if (Return == RETURN_CODE.DEVICE_SUCCESS)
                {
                    int tmpLength = 0;
                    // Example: bytes 6 and 7 are 02 00, so maxkey is 2 bytes at offsets 8 and 9.
                    // The next length is at offsets 10 and 11, and the signature length follows
                    // the nonce.
                    maxkey = new byte[output[6] + output[7] * 256];
                    int maxKeyLength = maxkey.Length;
                    tmpLength = maxKeyLength;
                    nonce_device = new byte[output[8 + tmpLength] + output[9 + tmpLength] * 256];
                    int nonce_deviceLength = nonce_device.Length;
                    tmpLength = maxKeyLength + nonce_deviceLength;
                    sign1 = new byte[output[10 + tmpLength] + output[11 + tmpLength] * 256];
                    Array.Copy(output, 8, maxkey, 0, maxkey.Length);
                    Array.Copy(output, 10 + maxkey.Length, nonce_device, 0, nonce_device.Length);
                    Array.Copy(output, 12 + maxkey.Length + nonce_device.Length, sign1, 0, sign1.Length);
                    if (output.Length == 0)
                    {
                        Return = RETURN_CODE.XML_PARSER_ERROR;
                    }
                }
                else
                {
                    // Any earlier log text is replaced by the failure text for the current code.
                    responselog = "Key request failed.   \r\n";
                    responselog += "Error: 0x" + string.Format("{0:X}", (ushort)Return) + ": " + errorCode.getErrorString(Return) + "\r\n";
                }
            }
            return Return;
        }


        /// <summary>
        /// Works like RKI_KeyRequest, but strCommand returns the device reply as uppercase hex. On
        /// the non-IDG path strCommand first holds the built command and is then overwritten by the
        /// reply, so the caller receives only the reply.
        /// </summary>
        public static RETURN_CODE RKI_KeyRequestTEST(string nonce_rkms, ref byte[] maxkey, ref byte[] sign1, ref byte[] nonce_device, ref string strCommand, ref string responselog)
        {
            byte[] output = new byte[1];
            byte[] data = new byte[1];
            int timeout = 15000;
            RKIUtility.RKI rki = new RKIUtility.RKI();

            RETURN_CODE Return;
            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
            responselog = "";
            if (protocol == DEVICE_PROTOCOL_Types.PROTOCOL_IDGENERATION)
            {
                timeout = 30000;
                data = Common.getByteArray(nonce_rkms);
                Return = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x92, 0x02, data, ref output, timeout, false);
                strCommand = Common.getHexStringFromBytes(output).ToUpper();
                responselog = "Key Request Device returned:   \r\n";
                responselog += strCommand + "\r\n";
                if ((Return == RETURN_CODE.DEVICE_SUCCESS) && !hasLengthPrefixedFields(output, 0, 3, true)) Return = RETURN_CODE.XML_PARSER_ERROR;
                if (Return == RETURN_CODE.DEVICE_SUCCESS)
                {
                    int tmpLength = 0;
                    maxkey = new byte[output[1] + output[0] * 256];
                    int maxKeyLength = maxkey.Length;
                    tmpLength = maxKeyLength;
                    nonce_device = new byte[output[3 + tmpLength] + output[2 + tmpLength] * 256];
                    int nonce_deviceLength = nonce_device.Length;
                    tmpLength = maxKeyLength + nonce_deviceLength;
                    sign1 = new byte[output[5 + tmpLength] + output[4 + tmpLength] * 256];
                    Array.Copy(output, 2, maxkey, 0, maxkey.Length);
                    Array.Copy(output, 4 + maxkey.Length, nonce_device, 0, nonce_device.Length);
                    Array.Copy(output, 6 + maxkey.Length + nonce_device.Length, sign1, 0, sign1.Length);
                    if (output.Length == 0)
                    {
                        Return = RETURN_CODE.XML_PARSER_ERROR;
                    }
                }
            }
            else
            {
                bool success = rki.cmdStringKeyRequest(nonce_rkms, ref strCommand);
                data = Common.getByteArray(strCommand);
                Return = IDTechComm.sendCommand(data, ref output, true, 10000);
                // The reply is turned into hex before the ACK check, so strCommand holds it even
                // when the exchange fails.
                string strresponse = Common.getHexStringFromBytes(output);
                strCommand = strresponse.ToUpper();
                if (Return != RETURN_CODE.DEVICE_SUCCESS) responselog = "Key request failed.   \r\n";
                responselog += "Error: 0x" + string.Format("{0:X}", (ushort)Return) + ": " + errorCode.getErrorString(Return) + "\r\n";
                if ((output.Length >= 2) && (output[0] == 6))
                {
                    // Success
                } else
                {
                    if (((output.Length == 3) || (output.Length == 6) || (output.Length == 7)) && (output[0] == 0x15))
                        Return = (RETURN_CODE)((output[1] << 8) + output[2]);
                    else if (Return == RETURN_CODE.DEVICE_SUCCESS)
                        Return = RETURN_CODE.XML_UNKNOWN_ERROR;
                    responselog = ("Key request failed.   \r\n");
                    responselog += "Error: 0x" + string.Format("{0:X}", (ushort)Return) + ": " + errorCode.getErrorString(Return) + "\r\n";
                }
                if ((Return == RETURN_CODE.DEVICE_SUCCESS) && !hasLengthPrefixedFields(output, 6, 3, false)) Return = RETURN_CODE.XML_PARSER_ERROR;
                if (Return == RETURN_CODE.DEVICE_SUCCESS)
                {
                    int tmpLength = 0;
                    maxkey = new byte[output[6] + output[7] * 256];
                    int maxKeyLength = maxkey.Length;
                    tmpLength = maxKeyLength;
                    nonce_device = new byte[output[8 + tmpLength] + output[9 + tmpLength] * 256];
                    int nonce_deviceLength = nonce_device.Length;
                    tmpLength = maxKeyLength + nonce_deviceLength;
                    sign1 = new byte[output[10 + tmpLength] + output[11 + tmpLength] * 256];
                    Array.Copy(output, 8, maxkey, 0, maxkey.Length);
                    Array.Copy(output, 10 + maxkey.Length, nonce_device, 0, nonce_device.Length);
                    Array.Copy(output, 12 + maxkey.Length + nonce_device.Length, sign1, 0, sign1.Length);
                    if (output.Length == 0)
                    {
                        Return = RETURN_CODE.XML_PARSER_ERROR;
                    }
                }
                else
                {
                    responselog = "Key request failed.   \r\n";
                    responselog += "Error: 0x" + string.Format("{0:X}", (ushort)Return) + ": " + errorCode.getErrorString(Return) + "\r\n";
                }
            }
            return Return;
        }


        /// <summary>
        /// Send Set Key.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE RKI_SetKeys(string rkmsKN, string rkmsAP, string rkmsKB, string rkmsKA, string rkmsNonce, string rkmsSC, ref string commandstring, ref string responselog)
        {
            // Builds the set-key command from the six strings, sends it, and reports in
            // responselog. The starting value of res is returned in these cases: the IDG builder
            // fails, the non-IDG command string is empty, RunCommand fails, or parseSetKeys
            // rejects the reply.
            byte[] output = new byte[1];
            byte[] command = new byte[1];
            bool success = false;
            // This timeout is used only on the IDGENERATION branch; the other branch goes through
            // RunCommand with its own 15 s.
            int timeout = 3000; //3 seconds for RKI
            RKIUtility.RKI rki = new RKIUtility.RKI();
            RETURN_CODE res = RETURN_CODE.SPECTRUMPRO_EEPROM_WRITE_FAIL;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
            responselog = "";
            if (protocol == DEVICE_PROTOCOL_Types.PROTOCOL_IDGENERATION)
            {
                // The IDG builder can write into responselog. If it returns false, nothing is
                // sent.
                success = rki.cmdStringSetKeyIDG(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rkmsNonce, rkmsSC, ref commandstring, ref responselog);
                if (success)
                {
                    command = Common.getByteArray(commandstring);
                    // Sent as 0x92/0x03. Any non-success device code is returned as is.
                    res = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x92, 0x03, command, ref output, timeout, false);
                    if (res == RETURN_CODE.DEVICE_SUCCESS)
                    {
                        responselog = "Set Key command was successful. \r\n";
                    }
                    else
                    {
                        responselog = "IDG - Set Keys failed.   \r\n";
                        responselog += "Error: 0x" + string.Format("{0:X}", (ushort)res) + ": " + errorCode.getErrorString(res) + "\r\n";
                    }
                }
            }
            else
            {
                // On the other protocols a builder failure returns XML_PARSER_ERROR with a fixed
                // log line.
                success = rki.cmdStringSetKey(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rkmsNonce, rkmsSC, ref commandstring);
                if (!success)
                {
                    responselog = "Command error Set Keys";
                    return RETURN_CODE.XML_PARSER_ERROR;
                }

                if (!String.IsNullOrEmpty(commandstring))
                {
                    // RunCommand returns true only for a successful send with a non-empty reply,
                    // and parseSetKeys must then accept that reply before success is reported.
                    success = RunCommand(commandstring, ref output, "Set Keys", ref responselog);
                    if (success)
                    {
                        success = rki.parseSetKeys(output);
                        if (success)
                        {
                            responselog = "Set Key command was successful. \r\n";
                            return RETURN_CODE.DEVICE_SUCCESS;
                        }
                        else responselog = "NGA - Set Key command failed. \r\n";
                    }
                }
            }
            return res;
        }


        /// <summary>
        /// Send Key Verification.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE RKI_KeyVerification(string rkmsNonce, ref string pedkKV, ref string pedkKA, ref string pedknonce, ref string responselog, ref string outputlog)
        {
            // Sends the key verification command and returns three hex strings: the ASN.1 block,
            // the signature and the device nonce. outputlog gets a labelled dump of each field,
            // and responselog gets the outcome.
            byte[] output = new byte[1];
            byte[] data = new byte[1];
            // This timeout applies to the IDG send only; the other path uses RunCommand's 15 s.
            int timeout = 30000;
            bool success = false;
            string outputstring;
            byte[] PKCS7key = null;
            byte[] cmdSIGN = null;
            byte[] cmdNonceDevice = null;
            string strCommand = "";
            responselog = "";
            RKIUtility.RKI rki = new RKIUtility.RKI();
            RETURN_CODE res = RETURN_CODE.SPECTRUMPRO_EEPROM_WRITE_FAIL;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
            responselog = "";
            if (protocol == DEVICE_PROTOCOL_Types.PROTOCOL_IDGENERATION)
            {
                // When the IDG builder fails, the method returns XML_PARSER_ERROR and keeps
                // whatever text the builder wrote into responselog.
                success = rki.cmdStringKeyVerificationIDG(rkmsNonce, ref strCommand, ref responselog);
                if (!success)
                {
                    return RETURN_CODE.XML_PARSER_ERROR;
                }
                data = Common.getByteArray(strCommand);
                // Sent as 0x92/0x04. The reply hex is logged before the return code is checked.
                res = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x92, 0x04, data, ref output, timeout, false);
                outputstring = Common.getHexStringFromBytes(output).ToUpper();
                responselog = "Key Verification Device returned:   \r\n";
                responselog += outputstring + "\r\n";
                if (res == RETURN_CODE.DEVICE_SUCCESS)
                {
                    // An empty reply is rejected before the length bytes are read.
                    if (output.Length == 0)
                    {
                        responselog = "Keys verification failed. No data returned. \r\n";
                        return RETURN_CODE.XML_PARSER_ERROR;
                    }
                    // No bounds check runs first here. A short or malformed reply throws during
                    // indexing or Array.Copy, and the catch turns that into XML_PARSER_ERROR with
                    // the exception text.
                    try
                    {
                        int tmpLength = 0;
                        // Same layout as the IDG key request reply, with big-endian lengths: first
                        // the ASN.1 block, then the device nonce, then the signature.
                        PKCS7key = new byte[output[1] + output[0] * 256];
                        int PKCS7keyLength = PKCS7key.Length;
                        tmpLength = PKCS7keyLength;
                        cmdNonceDevice = new byte[output[3 + tmpLength] + output[2 + tmpLength] * 256];
                        int cmdNonceDeviceLength = cmdNonceDevice.Length;
                        tmpLength = PKCS7keyLength + cmdNonceDeviceLength;
                        cmdSIGN = new byte[output[5 + tmpLength] + output[4 + tmpLength] * 256];
                        // An empty first field fails the check even when the other two fields are
                        // present.
                        if (PKCS7key.Count() == 0)
                        {
                            responselog += "Keys verification failed. Missing ASN.1. \r\n";
                            return RETURN_CODE.XML_PARSER_ERROR;
                        }
                        Array.Copy(output, 2, PKCS7key, 0, PKCS7key.Length);
                        Array.Copy(output, 4 + PKCS7key.Length, cmdNonceDevice, 0, cmdNonceDevice.Length);
                        Array.Copy(output, 6 + PKCS7key.Length + cmdNonceDevice.Length, cmdSIGN, 0, cmdSIGN.Length);
                        pedkKV = Common.getHexStringFromBytes(PKCS7key);
                        outputlog = "PEDV ASN:" + pedkKV.ToUpper() + "\r\n";
                        pedkKA = Common.getHexStringFromBytes(cmdSIGN);
                        outputlog += "PEDV SIGN:" + pedkKA.ToUpper() + "\r\n";
                        pedknonce = Common.getHexStringFromBytes(cmdNonceDevice);
                        outputlog += "PEDV NONCE-DEVICE:" + pedknonce.ToUpper() + "\r\n";
                        responselog = "Keys verified successfully. \r\n";
                    }
                    catch (Exception ex)
                    {
                        responselog = "IDG - Device keys verification failed.   \r\n";
                        responselog += "Error: " + ex.GetType() + ": " + ex.Message + "\r\n";
                        return RETURN_CODE.XML_PARSER_ERROR;
                    }
                }
                else
                {
                    // The device's error code stays in res, and the three out strings are left
                    // unchanged.
                    responselog = "IDG - Device keys verification failed.   \r\n";
                }
            }
            else
            {
                // On the other protocols a builder failure returns at once with XML_PARSER_ERROR.
                success = rki.cmdStringKeyVerification(rkmsNonce, ref strCommand);
                if (!success)
                {
                    responselog = "NGA - Device keys verification failed. \r\n";
                    return RETURN_CODE.XML_PARSER_ERROR;
                }
                if (!String.IsNullOrEmpty(strCommand))
                {
                    outputlog = "KEY VERIFICATION COMMAND:" + strCommand.ToUpper() + "\r\n";
                    outputlog += "Preparing PEDV SIGN Keys..\r\n";
                    // If RunCommand fails, res keeps its starting value. responselog then holds
                    // RunCommand's text, or stays empty if the send itself failed.
                    success = RunCommand(strCommand, ref output, "Key Verification", ref responselog);
                    if (success)
                    {
                        // On NGA, success needs a reply that parseKeyVerification accepts.
                        res = RETURN_CODE.DEVICE_SUCCESS;
                        outputstring = Common.getHexStringFromBytes(output);
                        outputlog += outputstring + "\r\n";
                        // parseKeyVerification fills the three arrays. If it returns false, the
                        // raw reply is logged and res becomes XML_PARSER_ERROR.
                        success = rki.parseKeyVerification(output, ref PKCS7key, ref cmdNonceDevice, ref cmdSIGN);
                        if (success)
                        {
                            pedkKV = Common.getHexStringFromBytes(PKCS7key);
                            outputlog += "PEDV ASN:" + pedkKV.ToUpper() + "\r\n";
                            pedkKA = Common.getHexStringFromBytes(cmdSIGN);
                            outputlog += "PEDV SIGN:" + pedkKA.ToUpper() + "\r\n";
                            pedknonce = Common.getHexStringFromBytes(cmdNonceDevice);
                            outputlog += "PEDK NONCE:" + pedknonce.ToUpper() + "\r\n";
                            responselog = "Device verified keys successfully. \r\n";
                        }
                        else
                        {
                            outputstring = Common.getHexStringFromBytes(output);
                            responselog = "NGA - Device keys verification failed:\r\n";
                            responselog += outputstring + "\r\n";
                            res = RETURN_CODE.XML_PARSER_ERROR;
                        }
                    }

                }
            }
            return res;
        }

        /// <summary>
        /// Sends a hex command through IDT_SpectrumPro with a 15 s timeout and returns true only
        /// for success with a non-empty reply. The device code is dropped, so callers see only the
        /// bool. After a failed send responselog is left as it was; an empty reply writes a log
        /// line but still returns false.
        /// </summary>
        private static bool RunCommand(string hexString, ref byte[] response, string commandName, ref string responselog)
        {

            RETURN_CODE ret = IDT_SpectrumPro.SharedController.device_sendDataCommand_ext(hexString, false, ref response, 15000, false);
            if (ret == RETURN_CODE.DEVICE_SUCCESS)
            {
                responselog = commandName + ":\r\n";
                if (response.Length == 0)
                {
                    responselog += "No data returned.\r\n";
                }
                else
                {
                    responselog += commandName +" response:\r\n";
                    responselog += Common.getHexStringFromBytes(response) + "\r\n";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks count fields from offset, each behind a 2-byte length in the chosen byte order. It
        /// returns false for null data, or when a length header or field body would run past the
        /// end. Trailing bytes are allowed. Example: 10 bytes 00 02 x x 00 01 x 00 01 x, offset 0,
        /// big-endian: pos goes 4, 7, then 10, which is not past the end, so the result is true.
        /// </summary>
        private static bool hasLengthPrefixedFields(byte[] data, int offset, int count, bool bigEndian)
        {
            if (data == null) return false;
            int pos = offset;
            for (int i = 0; i < count; i++)
            {
                // Makes sure both length bytes exist before they are read.
                if (pos + 2 > data.Length) return false;
                int len = bigEndian ? (data[pos] << 8) + data[pos + 1] : data[pos] + (data[pos + 1] << 8);
                pos += 2 + len;
                // pos equal to data.Length is allowed, because a field can end exactly at the last
                // byte.
                if (pos > data.Length) return false;
            }
            return true;
        }



        /// <summary>
        /// Create the Send Certificates command string.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE Create_SendCertificatesCommandString(string deviceProtocol, string strRKMSCEK, string strRKMSCSK, ref string strCommand)
        {
            // Builds the same payloads as RKI_SendCertificates, picked by the protocol string
            // instead of a device query, and returns them as uppercase hex.
            strCommand = "";
            // Only the exact strings "IDG" or "NGA" pass; the comparison is case-sensitive.
            // Anything else returns INVALID_OPERATING_MODE and leaves strCommand empty.
            if ((deviceProtocol == "IDG") || (deviceProtocol == "NGA"))
            {
                //OK
            }
            else
            {
                return RETURN_CODE.INVALID_OPERATING_MODE;
            }

            // Both hex strings are converted to bytes and then get the same null and 10-byte
            // minimum checks as the live upload.
            byte[] rkmsCEK = Common.getByteArray(strRKMSCEK);
            byte[] rkmsCSK = Common.getByteArray(strRKMSCSK);

            byte[] command = new byte[1];
            if (rkmsCEK == null) return RETURN_CODE.INVALID_PARAMETER;
            else if (rkmsCEK.Length < 10) return RETURN_CODE.INVALID_PARAMETER;
            else if (rkmsCSK == null) return RETURN_CODE.INVALID_PARAMETER;
            else if (rkmsCSK.Length < 10) return RETURN_CODE.INVALID_PARAMETER;

            int certCEKLength = rkmsCEK.Length;
            int certCSKLength = rkmsCSK.Length;
            // Big-endian lengths, with no header bytes.
            if (deviceProtocol == "IDG")
            {
                command = new byte[4 + certCEKLength + certCSKLength];
                command[0] = (byte)((certCEKLength >> 8) & 0xFF);
                command[1] = (byte)(certCEKLength & 0xFF);
                Array.Copy(rkmsCEK, 0, command, 2, certCEKLength);
                command[2 + certCEKLength] = (byte)((certCSKLength >> 8) & 0xFF);
                command[3 + certCEKLength] = (byte)(certCSKLength & 0xFF);
                Array.Copy(rkmsCSK, 0, command, 4 + certCEKLength, certCSKLength);
            }
            // Fixed header plus the 5-byte-adjusted total, with little-endian lengths, the same as
            // the live non-IDG framing.
            if (deviceProtocol == "NGA")
            {
                command = new byte[9 + certCEKLength + certCSKLength];
                command[0] = 0x76;
                command[1] = 0x46;
                command[2] = 0x33;
                command[3] = (byte)((command.Length - 5) & 0xFF);
                command[4] = (byte)(((command.Length - 5) >>8) & 0xFF);
                command[5] = (byte)(certCEKLength & 0xFF);
                command[6] = (byte)(certCEKLength >> 8);
                Array.Copy(rkmsCEK, 0, command, 7, certCEKLength);
                command[7 + certCEKLength] = (byte)(certCSKLength & 0xFF);
                command[8 + certCEKLength] = (byte)(certCSKLength >> 8);
                Array.Copy(rkmsCSK, 0, command, 9 + certCEKLength, certCSKLength);
            }

            strCommand = Common.getHexStringFromBytes(command).ToUpper();


            return RETURN_CODE.DEVICE_SUCCESS;
        }



        /// <summary>
        /// Create the Key Request command string.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE Create_KeyRequestCommandString(string deviceProtocol, string rkmsNonce, ref string strCommand)
        {
            // For IDG the payload is the nonce string, returned unchanged. For NGA the RKIUtility
            // builder runs, and a builder failure gives XML_UNKNOWN_ERROR. A rejected protocol
            // leaves strCommand as it was passed in.
            if ((deviceProtocol == "IDG") || (deviceProtocol == "NGA"))
            {
                //OK
            }
            else
            {
                return RETURN_CODE.INVALID_OPERATING_MODE;
            }

            strCommand = "";
            if (deviceProtocol == "IDG")
            {
                strCommand = rkmsNonce;
                return RETURN_CODE.DEVICE_SUCCESS;
            }

            if (deviceProtocol == "NGA")
            {
                RKIUtility.RKI rki = new RKIUtility.RKI();
                bool success = rki.cmdStringKeyRequest(rkmsNonce, ref strCommand);
                if (success)
                {
                    return RETURN_CODE.DEVICE_SUCCESS;
                }

            }
            return RETURN_CODE.XML_UNKNOWN_ERROR;
        }


        /// <summary>
        /// Create the Set Key command string.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE Create_SetKeysCommandString(string deviceProtocol, string rkmsKN, string rkmsAP, string rkmsKB, string rkmsKA, string rkmsNonce, string rkmsSC, ref string strCommand, ref string responselog)
        {
            // Builds the set-key command offline, using the same builders as RKI_SetKeys.
            if ((deviceProtocol == "IDG") || (deviceProtocol == "NGA"))
            {
                //OK
            }
            else
            {
                return RETURN_CODE.INVALID_OPERATING_MODE;
            }
            bool success = false;
            byte[] tmpData = new byte[1];
            // The caller's rkmsSC is replaced by the hex of the single byte 0x59 before either
            // builder sees it. RKI_SetKeys, by contrast, passes on the caller's value.
            tmpData[0] = 0x59;
            rkmsSC = Common.getHexStringFromBytes(tmpData);
            RKIUtility.RKI rki = new RKIUtility.RKI();
            RETURN_CODE res = RETURN_CODE.SPECTRUMPRO_EEPROM_WRITE_FAIL;

            responselog = "";
            // On IDG, builder failure returns XML_PARSER_ERROR, and any log text comes from the
            // builder itself.
            if (deviceProtocol == "IDG")
            {
                success = rki.cmdStringSetKeyIDG(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rkmsNonce, rkmsSC, ref strCommand, ref responselog);
                if (success)
                {
                    return RETURN_CODE.DEVICE_SUCCESS;
                }
                else return RETURN_CODE.XML_PARSER_ERROR;
            }
            else if (deviceProtocol == "NGA")
            {
                success = rki.cmdStringSetKey(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rkmsNonce, rkmsSC, ref strCommand);
                if (success)
                {
                    return RETURN_CODE.DEVICE_SUCCESS;
                }
                else
                {
                    responselog = "Command error Set Keys";
                    return RETURN_CODE.XML_PARSER_ERROR;
                }
            }
            else return res;

        }


        /// <summary>
        /// Create the Key Verification command string.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE Create_KeyVerificationCommandString(string deviceProtocol, string rkmsNonce, ref string strCommand)
        {
            // Builds the key verification command offline. Any text the IDG builder writes goes to
            // a local string and is discarded.
            if ((deviceProtocol == "IDG") || (deviceProtocol == "NGA"))
            {
                //OK
            }
            else
            {
                return RETURN_CODE.INVALID_OPERATING_MODE;
            }
            bool success = false;
            string outputlog = "";
            RKIUtility.RKI rki = new RKIUtility.RKI();

            if (deviceProtocol == "IDG")
            {
                success = rki.cmdStringKeyVerificationIDG(rkmsNonce, ref strCommand, ref outputlog);
                if (success)
                {
                    return RETURN_CODE.DEVICE_SUCCESS;
                }
                else return RETURN_CODE.XML_PARSER_ERROR;
            }
            else
            {
                success = rki.cmdStringKeyVerification(rkmsNonce, ref strCommand);
                if (success)
                {
                    return RETURN_CODE.DEVICE_SUCCESS;
                }
                else return RETURN_CODE.XML_PARSER_ERROR;
            }
        }



        /// <summary>
        /// Parse the Key Request response.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE Parse_KeyRequest(string deviceProtocol, string strCommandData, ref string KN, ref string strRSA, ref string deviceNonce, ref string responselog)
        {
            // Parses a key request reply given as hex, with the same layouts as RKI_KeyRequest. KN
            // gets maxkey, strRSA gets the signature and deviceNonce gets the nonce; the last two
            // are uppercased, KN is not. responselog is only cleared.
            byte[] output = new byte[1];
            responselog = "";

            if ((deviceProtocol == "IDG") || (deviceProtocol == "NGA"))
            {
                //OK
            }
            else
            {
                return RETURN_CODE.INVALID_OPERATING_MODE;
            }

            responselog = "";
            RETURN_CODE Return;
            byte[] tmpMaxkey = new byte[1];
            byte[] tmpNonceDevice = new byte[1];
            byte[] tmpSign = new byte[1];

            if (deviceProtocol == "IDG")
            {
                output = Common.getByteArray(strCommandData);
                // A reply without three complete big-endian fields from offset 0 returns
                // XML_PARSER_ERROR before any slicing.
                if (!hasLengthPrefixedFields(output, 0, 3, true))
                {
                    return RETURN_CODE.XML_PARSER_ERROR;
                }
                int tmpLength = 0;
                tmpMaxkey = new byte[output[1] + output[0] * 256];
                int maxKeyLength = tmpMaxkey.Length;
                tmpLength = maxKeyLength;
                tmpNonceDevice = new byte[output[3 + tmpLength] + output[2 + tmpLength] * 256];
                int nonce_deviceLength = tmpNonceDevice.Length;
                tmpLength = maxKeyLength + nonce_deviceLength;
                tmpSign = new byte[output[5 + tmpLength] + output[4 + tmpLength] * 256];
                Array.Copy(output, 2, tmpMaxkey, 0, tmpMaxkey.Length);
                Array.Copy(output, 4 + tmpMaxkey.Length, tmpNonceDevice, 0, tmpNonceDevice.Length);
                Array.Copy(output, 6 + tmpMaxkey.Length + tmpNonceDevice.Length, tmpSign, 0, tmpSign.Length);
                if (output.Length == 0)
                {
                    Return = RETURN_CODE.XML_PARSER_ERROR;
                }
                KN = Common.getHexStringFromBytes(tmpMaxkey);
                deviceNonce = Common.getHexStringFromBytes(tmpNonceDevice).ToUpper();
                strRSA = Common.getHexStringFromBytes(tmpSign).ToUpper();
                return RETURN_CODE.DEVICE_SUCCESS;
            }
            else
            {
                // For NGA the fields start at offset 6 with little-endian lengths, checked the
                // same way before slicing.
                Return = RETURN_CODE.DEVICE_SUCCESS;
                output = Common.getByteArray(strCommandData);
                if (!hasLengthPrefixedFields(output, 6, 3, false))
                {
                    return RETURN_CODE.XML_PARSER_ERROR;
                }
                int tmpLength = 0;
                tmpMaxkey = new byte[output[6] + output[7] * 256];
                int maxKeyLength = tmpMaxkey.Length;
                tmpLength = maxKeyLength;
                tmpNonceDevice = new byte[output[8 + tmpLength] + output[9 + tmpLength] * 256];
                int nonce_deviceLength = tmpNonceDevice.Length;
                tmpLength = maxKeyLength + nonce_deviceLength;
                tmpSign = new byte[output[10 + tmpLength] + output[11 + tmpLength] * 256];
                Array.Copy(output, 8, tmpMaxkey, 0, tmpMaxkey.Length);
                Array.Copy(output, 10 + tmpMaxkey.Length, tmpNonceDevice, 0, tmpNonceDevice.Length);
                Array.Copy(output, 12 + tmpMaxkey.Length + tmpNonceDevice.Length, tmpSign, 0, tmpSign.Length);
                KN = Common.getHexStringFromBytes(tmpMaxkey);
                deviceNonce = Common.getHexStringFromBytes(tmpNonceDevice).ToUpper();
                strRSA = Common.getHexStringFromBytes(tmpSign).ToUpper();
                return Return;
            }
        }


        /// <summary>
        /// Parse the device Key Verification response.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE Parse_KeyVerification(string deviceProtocol, string strCommandData, ref string pedkKV, ref string pedkKA, ref string pedknonce, ref string responselog)
        {
            // Parses a key verification reply given as hex into three hex out strings.
            if ((deviceProtocol == "IDG") || (deviceProtocol == "NGA"))
            {
                //OK
            }
            else
            {
                return RETURN_CODE.INVALID_OPERATING_MODE;
            }

            byte[] output = new byte[1];
            bool success = false;
            string outputstring = "";
            byte[] PKCS7key = null;
            byte[] cmdSIGN = null;
            byte[] cmdNonceDevice = null;
            responselog = "";
            RKIUtility.RKI rki = new RKIUtility.RKI();
            RETURN_CODE res = RETURN_CODE.SPECTRUMPRO_EEPROM_WRITE_FAIL;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();
            responselog = "";
            if (deviceProtocol == "IDG")
            {
                // No length check runs first on this path. A short or malformed reply throws
                // inside the try, and the catch returns XML_PARSER_ERROR.
                output = Common.getByteArray(strCommandData);
                try
                {
                    int tmpLength = 0;
                    PKCS7key = new byte[output[1] + output[0] * 256];
                    int PKCS7keyLength = PKCS7key.Length;
                    tmpLength = PKCS7keyLength;
                    cmdNonceDevice = new byte[output[3 + tmpLength] + output[2 + tmpLength] * 256];
                    int cmdNonceDeviceLength = cmdNonceDevice.Length;
                    tmpLength = PKCS7keyLength + cmdNonceDeviceLength;
                    cmdSIGN = new byte[output[5 + tmpLength] + output[4 + tmpLength] * 256];
                    // An empty ASN.1 field fails the check before anything is copied.
                    if (PKCS7key.Count() == 0)
                    {
                        responselog += "Keys verification failed. Missing ASN.1.";
                        return RETURN_CODE.XML_PARSER_ERROR;
                    }
                    Array.Copy(output, 2, PKCS7key, 0, PKCS7key.Length);
                    Array.Copy(output, 4 + PKCS7key.Length, cmdNonceDevice, 0, cmdNonceDevice.Length);
                    Array.Copy(output, 6 + PKCS7key.Length + cmdNonceDevice.Length, cmdSIGN, 0, cmdSIGN.Length);
                    pedkKV = Common.getHexStringFromBytes(PKCS7key);
                    outputstring = "PEDV ASN:" + pedkKV.ToUpper() + "\r\n";
                    pedkKA = Common.getHexStringFromBytes(cmdSIGN);
                    outputstring += "PEDV SIGN:" + pedkKA.ToUpper() + "\r\n";
                    pedknonce = Common.getHexStringFromBytes(cmdNonceDevice);
                    outputstring += "PEDV NONCE-DEVICE:" + pedknonce.ToUpper() + "\r\n";
                    // The labelled dump is built only in a local string; the caller receives only
                    // the three hex outputs and this message.
                    responselog = "Keys verified successfully.";
                    return RETURN_CODE.DEVICE_SUCCESS;
                }
                catch (Exception ex)
                {
                    responselog = "IDG - Device keys verification failed.   \r\n";
                    responselog += "Error: " + ex.GetType() + ": " + ex.Message + "\r\n";
                    return RETURN_CODE.XML_PARSER_ERROR;
                }
            }
            else
            {
                // A null or empty input skips parsing and returns the starting value of res, with
                // the outputs left unchanged.
                if (!String.IsNullOrEmpty(strCommandData))
                {
                    res = RETURN_CODE.DEVICE_SUCCESS;

                    output = Common.getByteArray(strCommandData);
                    // If parseKeyVerification rejects the bytes, the input is logged back as hex
                    // and XML_PARSER_ERROR is returned.
                    success = rki.parseKeyVerification(output, ref PKCS7key, ref cmdNonceDevice, ref cmdSIGN);
                    if (success)
                    {
                        pedkKV = Common.getHexStringFromBytes(PKCS7key);
                        outputstring += "PEDV ASN:" + pedkKV.ToUpper() + "\r\n";
                        pedkKA = Common.getHexStringFromBytes(cmdSIGN);
                        outputstring += "PEDV SIGN:" + pedkKA.ToUpper() + "\r\n";
                        pedknonce = Common.getHexStringFromBytes(cmdNonceDevice);
                        outputstring += "PEDK NONCE:" + pedknonce.ToUpper() + "\r\n";
                        responselog = "Device verified keys successfully. \r\n";
                    }
                    else
                    {
                        outputstring = Common.getHexStringFromBytes(output);
                        responselog = "NGA - Device keys verification failed:\r\n";
                        responselog += outputstring + "\r\n";
                        return RETURN_CODE.XML_PARSER_ERROR;
                    }

                }
                return res;
            }
        }

    }
}
