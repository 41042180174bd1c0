/*
 * Sends device provisioning and security commands through the IDTechSDK and picks the transport
 * from IDT_Device.getProtocolType() on each call. P2 devices get commands 0x90 or 0x91 with a
 * subcommand through device_sendVivoCommandP2_ext. Other methods build raw command bytes, send
 * them with IDTechComm.sendCommand and read the reply: a first byte of 0x06 is accepted, a 3, 6 or
 * 7 byte reply starting 0x15 becomes a RETURN_CODE from bytes 1 and 2, and anything else gives
 * CMD_RESPONSE_ERR. ActivateDeviceSecurity falls back to GetCSR and LoadCertificate hands off to
 * NGA_LoadCertificate. All members are static and keep no state between calls.
 */
using System;
using System.Linq;
using IDTechSDK;

namespace SelnoLor
{
    public class UMFG
    {
        /// <summary>
        /// Passes the caller's data unchanged as the payload of command 0x91/0x00, on P2 devices
        /// only. Any other protocol gets NOT_SUPPORT_ERR without anything being sent. The reply
        /// bytes are dropped, so the caller sees only the SDK return code.
        /// </summary>
        public static RETURN_CODE SMFG_MasterReset(byte[] data)
        {
            byte[] response = null;
            int timeout = 1500;
            RETURN_CODE rt = RETURN_CODE.NO_ERROR;

            DEVICE_PROTOCOL_Types protocoltype = IDT_Device.getProtocolType();
            if (protocoltype != DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_P2)
            {
                return RETURN_CODE.NOT_SUPPORT_ERR;
            }
            rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x91, 0x00, data, ref response, timeout, false);
            return rt;
        }


        //0x90 0x00
        //WS_InitializeDevice / device_Reset
        public static RETURN_CODE DeviceReset(byte[] _devicenonce)
        {
            byte[] response = null;
            int timeout = 15000;
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocoltype = IDT_Device.getProtocolType();
            // NGA device
            rt = RETURN_CODE.NOT_SUPPORT_ERR;
            // WINSCARD devices ignore _devicenonce and run ws_initializeDevice. P2 devices send
            // the nonce as the 0x90/0x00 payload with a 15 second timeout. Any other protocol
            // leaves rt at NOT_SUPPORT_ERR.
            if (protocoltype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_WINSCARD)
            {
                rt = IDT_Device.sharedController.ws_initializeDevice();
            }
            //VivoPay device
            else if (protocoltype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_P2)
            {
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x90, 0x00, _devicenonce, ref response, timeout, false);
            }

            return rt;
        }

        //0x90 0x01
        public static RETURN_CODE SetRTC(ref string rtcdate)
        {
            byte[] response = null;
            byte[] inf = null;
            int timeout = 1500;
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocoltype = IDT_Device.getProtocolType();
            // A non-P2 device returns here before rtcdate is written, so the caller's string stays
            // unchanged.
            if (protocoltype != DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_P2)
            {
                return RETURN_CODE.NOT_SUPPORT_ERR;
            }
            // getUTCDate fills inf with six bytes of the current UTC time and returns the text of
            // the same instant. That text is written back through rtcdate before the send, so the
            // caller gets it even if the command then fails.
            rtcdate = Utility.getUTCDate(ref inf);
            rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x90, 0x01, inf, ref response, timeout, false);

            return rt;
        }

        public static RETURN_CODE ActivateDeviceSecurity(ref byte[] certCSK)
        {
            byte[] response = null;
            // The payload is a single zero byte. The 30 second timeout allows for the device
            // generating its key material.
            byte[] inf = new byte[1];
            byte[] cert;
            int timeout = 30000;
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocoltype = IDT_Device.getProtocolType();
            if (protocoltype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_P2)
            {
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x90, 0x02, inf, ref response, timeout, false);
                // If the SDK call fails, its code is returned as is and certCSK keeps whatever the
                // caller passed in.
                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    // A reply starting 0x06 with the ten bytes up to the CSK length is the success
                    // payload; only the short 3, 6 or 7 byte forms starting 0x15 carry a status
                    // code in bytes 1-2.
                    if (response[0] == 0x06 && response.Length >= 10)
                    {
                        // The reply holds a little-endian certificate length in bytes 6-7, then
                        // the certificate, then a little-endian CSK length, then the CSK. Example:
                        // bytes 6-7 of 0x10, 0x01 give 0x10 + 1*256 = 272, so the CSK length is
                        // read from bytes 280 and 281 and the CSK is copied from byte 282. Only
                        // certCSK goes back to the caller.
                        cert = new byte[response[6] + (response[7] * 256)];
                        certCSK = new byte[response[8 + cert.Length] + (response[9 + cert.Length] * 256)];
                        // revert back the order - previously changed the order on parsing prior to IDTechSDK 1.5.38 version.
                        Array.Copy(response, 8, cert, 0, cert.Length);
                        Array.Copy(response, 10 + cert.Length, certCSK, 0, certCSK.Length);
                    }
                    else
                    {
                        if (response.Length == 3 || response.Length == 6 || response.Length == 7)
                        {
                            if (response[0] == 0x15)
                                return (RETURN_CODE)((response[1] << 8) + response[2]);
                        }
                        return RETURN_CODE.CMD_RESPONSE_ERR;
                    }
                }
            }
            //NGA device for testing only - device method FetchDeviceCertificateInfo()
            else
            {
                string xmlstring = "";
                rt = GetCSR(ref certCSK, ref xmlstring);
            }

            return rt;
        }

        /// <summary>
        /// WINSCARD certificates go through the framed NGA_LoadCertificate command. Every other
        /// protocol sends the certificate as the raw payload of P2 command 0x90/0x03.
        /// </summary>
        public static RETURN_CODE LoadCertificate(byte[] cert)
        {
            byte[] response = null;
            int timeout = 3000;
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocoltype = IDT_Device.getProtocolType();
            if (protocoltype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_WINSCARD)
            {
                rt = NGA_LoadCertificate(cert);
            }
            else
            {
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x90, 0x03, cert, ref response, timeout, false);
            }

            return rt;
        }

        public static RETURN_CODE ValidateCertTree(ref string strResponse, int _timeout)
        {
            byte[] response = null;
            byte[] inf = new byte[1];
            byte[] cmdBytes = new byte[1];
            int timeout = 3000;
            RETURN_CODE rt;
            // The caller's timeout can only raise the 3000 ms floor. For example, 5000 is used,
            // while 1000, 0 or a negative value leave 3000.
            if (timeout<_timeout && _timeout > 0)
                timeout = _timeout;

            DEVICE_PROTOCOL_Types protocoltype = IDT_Device.getProtocolType();
            rt = RETURN_CODE.NOT_SUPPORT_ERR;
            if (protocoltype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_WINSCARD)
            {
                bool retVal = true;
                RKIUtility.RKI rki = new RKIUtility.RKI();
                string cmd = "";
                string[] args = new string[0];
                // The 0x76/0xF6 command takes no arguments; the built command text is converted to
                // bytes before sending.
                retVal = rki.createCommandString(args, "0x76", "0xF6", ref cmd);
                cmdBytes = Common.getByteArray(cmd);
                rt = IDTechComm.sendCommand(cmdBytes, ref inf, true, timeout);
                if (rt != RETURN_CODE.NO_ERROR)
                {
                    return rt;
                }
                // A reply of at least two bytes that starts with 0x06 counts as success, and rt
                // stays NO_ERROR.
                if (inf[0] == 0x06 && inf.Length >= 2)
                {
                }
                else
                {
                    if (inf.Length == 3 || inf.Length == 6 || inf.Length == 7)
                    {
                        if (inf[0] == 0x15)
                            return (RETURN_CODE)((inf[1] << 8) + inf[2]);
                    }
                    return RETURN_CODE.CMD_RESPONSE_ERR;
                }
            }
            else if (protocoltype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_P2)
            {
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x90, 0x04, inf, ref response, timeout, false);
            }

            return rt;
        }

        public static RETURN_CODE ActivateLock()
        {
            byte[] response = new byte[1];
            byte[] data = new byte[1];
            int timeout = 15000;
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocoltype = IDT_Device.getProtocolType();
            if (protocoltype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_P2)
            {
                // Only P2 devices are supported; the 15000 default is replaced by 30 seconds for
                // the lock step.
                timeout = 30000;
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x90, 0x05, data, ref response, timeout, false);
            }
            else
            {
                return RETURN_CODE.NOT_SUPPORT_ERR;
            }
            return rt;
        }

        public static RETURN_CODE StartSecureTask(ref string strResponse)
        {
            byte[] response = new byte[1];
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocoltype = IDT_Device.getProtocolType();
            string cmd = "5669564F74656368320090070001008FB4";
            rt = RETURN_CODE.CMD_RESPONSE_ERR;

            // The command is a fixed hex string sent through SMFG.RunDeviceSendCommand instead of
            // the SDK call. Its boolean result is mapped to RETURN_CODE_DO_SUCCESS or left as
            // CMD_RESPONSE_ERR.
            bool ret = SMFG.RunDeviceSendCommand(cmd, ref response, ref strResponse);
            if (ret)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            else
            {
                strResponse = "Error encounterred. Please verify if device lock was already activated.\r\n";
                // rt is still CMD_RESPONSE_ERR on this path, so the message always reports that
                // code and its errorCode text.
                strResponse += "UMFG Start Secure Task Command failed. Error Code: 0x" + string.Format("{0:X}", (ushort)rt) + ": " + errorCode.getErrorString(rt) + "\r\n";
            }

            return rt;
        }

        public static RETURN_CODE EndSecureTask(ref string strResponse)
        {
            byte[] response = new byte[1];
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocoltype = IDT_Device.getProtocolType();
            string cmd = "5669564F74656368320090070001019F95";
            rt = RETURN_CODE.CMD_RESPONSE_ERR;

            // This is the same route as StartSecureTask with a different fixed command. On
            // failure, strResponse keeps whatever RunDeviceSendCommand wrote, and the method
            // returns CMD_RESPONSE_ERR.
            bool ret = SMFG.RunDeviceSendCommand(cmd, ref response, ref strResponse);
            if (ret)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }

            return rt;
        }

        public static RETURN_CODE SetSerialNumber(string serialNum)
        {
            byte[] response = null;
            byte[] inf = null;
            int timeout = 1500;
            RETURN_CODE rt = RETURN_CODE.NOT_SUPPORT_ERR;

            DEVICE_PROTOCOL_Types protocoltype = IDT_Device.getProtocolType();
            if (protocoltype != DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_P2)
            {
                byte[] resp = new byte[1];
                byte[] snCmd = new byte[1];
                // For every protocol other than P2, the serial's hex form follows a fixed header.
                // The result is sent with a 3 second timeout and its reply is checked with the
                // 0x06/0x15 rule.
                snCmd = Common.getByteArray("7246F10A00" + Common.stringToHexString(serialNum));
                rt = IDTechComm.sendCommand(snCmd, ref resp, true, 3000);
                if (rt != RETURN_CODE.NO_ERROR)
                {
                    return rt;
                }
                if (resp[0] == 0x06 && resp.Length >= 2)
                {
                }
                else
                {
                    if (resp.Length == 3 || resp.Length == 6 || resp.Length == 7)
                    {
                        if (resp[0] == 0x15)
                            return (RETURN_CODE)((resp[1] << 8) + resp[2]);
                    }
                    return RETURN_CODE.CMD_RESPONSE_ERR;
                }
            }
            else
            {
                if (protocoltype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_P2)
                {
                    // P2 devices get the serial's ASCII characters as hex, turned into bytes and
                    // sent as the 0x90/0x10 payload.
                    string strHexSerial = StringHelper.ASCIItoHex(serialNum);
                    inf = Common.getByteArray(strHexSerial);
                    rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x90, 0x10, inf, ref response, timeout, false);
                }
            }
            return rt;
        }

        public static RETURN_CODE NGA_LoadCertificate(byte[] cert)
        {
            byte[] trans = new byte[1];
            byte[] cmd = new byte[1];
            // A null certificate or one shorter than 10 bytes is rejected before anything is sent.
            if (cert == null)
                return RETURN_CODE.INVALID_PARAM_ERR;
            if (cert.Length < 10)
                return RETURN_CODE.INVALID_PARAM_ERR;
            int certlen = cert.Length;
            cmd = new byte[5 + certlen];
            cmd[0] = 0x76;
            cmd[1] = 0x46;
            cmd[2] = 0xF5;
            // The frame is 0x76 0x46 0xF5, then the length low byte first, then the certificate.
            // Example: a 300-byte certificate gives cmd[3]=0x2C and cmd[4]=0x01, for 305 bytes in
            // all.
            cmd[3] = (byte)((certlen) & 0xff);
            cmd[4] = (byte)((certlen >> 8) & 0xff);
            Array.Copy(cert, 0, cmd, 5, cert.Length);
            if (cmd.Length < 2)
                return RETURN_CODE.BUFFER_UNDERRUN_ERR;
            RETURN_CODE rt = IDTechComm.sendCommand(cmd, ref trans, true, 1500);
            if (rt != RETURN_CODE.NO_ERROR)
            {
                return rt;
            }
            if (trans[0] == 0x06 && trans.Length >= 2)
            {
            }
            else
            {
                if (trans.Length == 3 || trans.Length == 6 || trans.Length == 7)
                {
                    if (trans[0] == 0x15)
                        return (RETURN_CODE)((trans[1] << 8) + trans[2]);
                }
                return RETURN_CODE.CMD_RESPONSE_ERR;
            }
            return rt;
        }

        public static RETURN_CODE InitializeDevice()
        {
            byte[] trans = new byte[1];
            byte[] cmd = new byte[1];
            string date = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // The UTC time as yyMMddHHmmss (century dropped) follows a fixed header. Hex decoding
            // turns each digit pair into one byte, so a year ending 24 is sent as 0x24. The 120
            // second timeout allows for a long device setup.
            cmd = Common.getByteArray("7646F00B000100010600" + date.Substring(2, 12));

            if (cmd.Length < 2)
                return RETURN_CODE.BUFFER_UNDERRUN_ERR;
            RETURN_CODE rt = IDTechComm.sendCommand(cmd, ref trans, true, 120000);
            if (rt != RETURN_CODE.NO_ERROR)
            {
                return rt;
            }
            if (trans[0] == 0x06 && trans.Length >= 2)
            {
            }
            else
            {
                if (trans.Length == 3 || trans.Length == 6 || trans.Length == 7)
                {
                    if (trans[0] == 0x15)
                        return (RETURN_CODE)((trans[1] << 8) + trans[2]);
                }
                return RETURN_CODE.CMD_RESPONSE_ERR;
            }
            return rt;
        }


        /// <summary>
        /// This sends a fixed hex argument as the 0x76/0xF4 command with a 10 second timeout and
        /// returns the reply, less its first six bytes, as signCSR. Any exception inside becomes
        /// FAIL_ERR.
        /// </summary>
        private static RETURN_CODE GetCSR(ref byte[] signCSR, ref string strResponse)
        {
            RETURN_CODE rt;
            try
            {
                byte[] response = new byte[1];
                byte[] cmdBytes = new byte[1];
                RKIUtility.RKI rki = new RKIUtility.RKI();
                string cmd = "";
                string tmp = "308202863082016E0201003041310B3009060355040613025553310B300906035504080C0243413110300E060355040A0C07494420544543483113301106035504030C0A3031323334353637383930820122300D06092A864886F70D01010105000382010F003082010A0282010100D8FB9A3E3193B715A637C81CDCA3499103773DD631FA6971AC04ADDA1EF576FEC71BD246B8F3E2E4143507EEB31DA02DC20E7149804C71B06A0354C9150348489790D4D79D31A13C04DED2C284D459B6F696399DEB1B43178ECAACD78B0402FC03BAA3DD968092ED52C0015D68299EE43FCF0930D253E055807953B74E2ECF34F024677F99C8310B3C2965625E06F5D4DC3596EC7807CC7AE7E32F9CADD217CFF52AF7672D55F55104B2CFC26B36245CFBDF3C1783F3BBDD5697517D4D115E2DBF299FE5DAF5FA4A5858E568CCA0D12B9CDC6E6770A44AED614E00D470E156E4128A9FD82F51A5B1000A2208D9ABB724804C5EB23A321D43527330FC92B56EE10203010001A000300D06092A864886F70D01010B05000382010100610039B5BA5786C59ECDBA4A4510749F3BDD0827B5953F54DE40FB29E55A9B2B9AD1D11AD4BBA866C4F4A7BA7CEA1821C921B88458C3C9D2AAA2709D057B7BDC0A51B448BFC136DC6E08EC8561C823142B521EC539F93094C0E79AF0A27A36DBDD9340743641B5F92DF689F497B4DE4EFC77A9929BBB1BA142F22D0AFE6B85A43D6B0D277CB009BBF43828B339F5F1F23C3C5D43BF8598330DFA1C0E1E0AE661EB13F9B80A0FC618CBA94C3B3C80133AD93D2AA1FA3687E10D0AA357D0BC9C9C56CF9F060B3414044CC7542184C3617877AED3E7E67794F9EE17556A24E538DCDD170E62078E81C91A37E02B07E9F1FFD89E344AA061A1DCCA149904D74A51A8";
                string[] args = new string[1];
                args[0] = tmp;
                bool retval = rki.createCommandString(args, "0x76", "0xF4", ref cmd);
                cmdBytes = Common.getByteArray(cmd);
                rt = IDTechComm.sendCommand(cmdBytes, ref response, true, 10000);
                cmd = Common.getHexStringFromBytes(response);
                // The reply is read for a 0x15 status only when sendCommand itself reported an
                // error. A status in a 3, 6 or 7 byte reply then replaces rt.
                if (rt != RETURN_CODE.NO_ERROR)
                {
                    if (response[0] == 0x06 && response.Length >= 2)
                    {
                    }
                    else
                    {
                        if (response.Length == 3 || response.Length == 6 || response.Length == 7)
                        {
                            if (response[0] == 0x15)
                                rt = (RETURN_CODE)((response[1] << 8) + response[2]);
                        }
                    }
                }

                // work around due to protocol bug. extra added for length  - 20150826
                // this fix used on the issue with NGA device lock activation. it adds extra trailing chars that breaks down the Signed CSR.
                if (rt == RETURN_CODE.NO_ERROR) 
                {
                    // The first six reply bytes are skipped. Example: a 270-byte reply yields a
                    // 264-byte signCSR.
                    int nsize = response.Count() - 6;
                    signCSR = new byte[nsize];
                    Array.Copy(response, 6, signCSR, 0, nsize);
                    if (response.Length == 0)
                    {
                        rt = RETURN_CODE.CMD_MANAGE_CERTIFICATE_ERR;
                    }
                    else
                    {
                        strResponse = "Device CSR was generated successfully.\r\n" ;
                    }
                }
            }
            catch (Exception)
            {
                rt = RETURN_CODE.FAIL_ERR;
            }
            return rt;
        }
    }
}
