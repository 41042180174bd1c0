/*
 * Builds and sends signed secure-manufacturing commands to a reader through IDTechSDK, with each
 * signature fetched from the CertService web service by pki_SecureMFG. Each operation first reads
 * IDT_Device.getProtocolType(). For VP3300_USB_HID it sends command 0x91 with a subcommand through
 * device_sendVivoCommandP2_ext; some operations on other protocols instead build RKIUtility frames
 * with command 0x76, send them through IDTechComm.sendCommand and judge the reply by its first
 * byte. Most 0x91 operations go through SMFG_SendCommandNonce, which calls GetDeviceNonce, builds
 * the hex message to sign, signs it, packs the file content and signature with CommandHelper and
 * sends them; SMFG_SendCommandTimestamp does the same with a 30-day UTC window in place of the
 * nonce. The class keeps no state of its own, and results come back as RETURN_CODE values plus ref
 * strings for the signed text, the signature and a readable message.
 */
using System;
using System.Text;

using IDTechSDK;
using RKIUtility;
using SelnoLor.PKIService;

namespace SelnoLor
{
    /// <summary>
    /// All members are static and there are no fields, so every call reads the protocol anew and
    /// reaches the device through IDT_Device.SharedController or IDTechComm.
    /// </summary>
    public class SMFG
    {
        //05 Get Device Certificate
        public static RETURN_CODE GetDeviceCert(ref byte[] certCSK)
        {

            // There are two routes. For any protocol other than VP3300_USB_HID, an RKI-framed
            // 0x76/0x32 command is sent with a 10000 ms timeout and the certificate is cut out of
            // the reply. For VP3300_USB_HID, 0x92/0x00 is sent with the 30000 ms timeout below and
            // the SDK fills certCSK directly.
            byte[] _responsesData = new byte[1];
            byte[] data = null;


            // Only the VP3300_USB_HID branch uses this value; the other branch passes its own
            // 10000 ms.
            int timeout = 30000;
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();


            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {
                byte[] bSend2 = new byte[1];

                RKIUtility.RKI rki = new RKIUtility.RKI();
                string strTemp = "";

                // With an empty field list, the frame carries only the 0x76/0x32 command bytes and
                // whatever framing createCommandString adds.
                string[] cData = { };
                bool rtb = rki.createCommandString(cData, "0x76", "0x32", ref strTemp);
                bSend2 = Common.getByteArray(strTemp);

                // rt keeps the transport result unless the reply below turns out to be a
                // rejection.
                rt = IDTechComm.sendCommand(bSend2, ref _responsesData, true, 10000);
                // A reply counts as accepted only when its first byte is 0x06 and it has at least
                // two bytes. A rejection that starts with 0x15 and is 3, 6 or 7 bytes long carries
                // a big-endian code in bytes 1 and 2: 0x15 0x00 0x0B gives (0x00 << 8) + 0x0B =
                // 11, cast to RETURN_CODE. Any other failed reply returns the transport code
                // unchanged.
                if (_responsesData[0] != 0x06 || _responsesData.Length < 2)
                {
                    if ((_responsesData.Length == 3 || _responsesData.Length == 6 || _responsesData.Length == 7) && _responsesData[0] == 0x15)
                        rt = (RETURN_CODE)((_responsesData[1] << 8) + _responsesData[2]);
                    return rt;
                }
                // The length is little-endian in bytes 4 and 5, and the body starts at byte 6. For
                // example, bytes 0x10 and 0x02 give 16 + 2 * 256 = 528 bytes to copy. The reply
                // must hold at least 6 + length bytes for Array.Copy to succeed.
                certCSK = new byte[_responsesData[4] + _responsesData[5] * 256];
                Array.Copy(_responsesData, 6, certCSK, 0, certCSK.Length);

            }
            else
            {

                // No data is sent.
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x92, 0x00, data, ref certCSK, timeout, false);

            }


            return rt;
        }


        /// <summary>
        /// Sends 0x91/0x04 with fields the caller has already signed. ArrayString is packed as
        /// given by CommandHelper, with no nonce fetch and no call to pki_SecureMFG. SetCRLNonce
        /// sends the same pair but signs it itself. Only VP3300_USB_HID is served; other protocols
        /// get RETURN_CODE_INVALID_PROTOCOL and strResponse stays unchanged.
        /// </summary>
        public static RETURN_CODE SMFG_SetCRL(string[] ArrayString, ref string strResponse)
        {
            string retString = "";
            byte[] _responsesData = null;
            byte[] szCmdString = null;
            int timeout = 3000;

            bool rtn = false;


            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_FAILED;


            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {
                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;
            }
            else
            {

                // ArrayString must be non-null and hold at least one element, since element 0 is
                // read. An empty first field stops the call before any device traffic.
                if (string.IsNullOrEmpty(ArrayString[0]))
                {
                    strResponse = "No signature found.";
                    return RETURN_CODE.RETURN_CODE_DKI_PARAMETER_ERROR;
                }

                CommandHelper CH = new CommandHelper();

                // strResponse is passed by ref, so any text the helper writes stays in place when
                // it returns false.
                rtn = CH.create_IDGCommandString(ArrayString, ref retString, ref strResponse);

                if (!rtn)
                {
                    return RETURN_CODE.RETURN_CODE_DO_FAILED;

                }

                // retString is hex text; getByteArray turns it into the payload bytes sent after
                // the 0x91/0x04 pair.
                szCmdString = Common.getByteArray(retString);

                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x91, 0x04, szCmdString, ref _responsesData, timeout, false);

                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strResponse = "Successfully signed command 91-04\r\n";

                }

                else
                {
                    strResponse = "SMFG Set CRL Error: " + errorCode.getErrorString(rt) + "\r\n";

                }
            }


            return rt;
        }

        /// <summary>
        /// Same flow as SMFG_SetCRL with subcommand 0x05. Here both early exits return
        /// RETURN_CODE_DO_FAILED, the value rt starts with, rather than a parameter error.
        /// </summary>
        public static RETURN_CODE SMFG_RemoveCRL(string[] ArrayString, ref string strResponse)
        {
            string retString = "";
            byte[] _responsesData = null;
            byte[] szCmdString = null;
            int timeout = 3000;

            bool rtn = false;


            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_FAILED;


            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {
                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;
            }
            else
            {

                if (string.IsNullOrEmpty(ArrayString[0]))
                {
                    strResponse = "No signature found.";
                    return rt;
                }

                CommandHelper CH = new CommandHelper();

                rtn = CH.create_IDGCommandString(ArrayString, ref retString, ref strResponse);

                if (!rtn)
                {
                    return rt;
                }


                szCmdString = Common.getByteArray(retString);

                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x91, 0x05, szCmdString, ref _responsesData, timeout, false);

                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strResponse = "Successfully signed command 91-05\r\n";

                }

                else
                {
                    strResponse = "SMFG Remove CRL Error: " + errorCode.getErrorString(rt) + "\r\n";

                }
            }


            return rt;
        }



        /// <summary>
        /// Fills devicenonce according to the protocol. For VP3300_USB_HID, _serialnum is ignored
        /// and 0x91/0x08 is sent with a one-byte payload, which new byte[1] leaves as 0x00. For
        /// other protocols, _serialnum goes through Common.hexStringToString and then
        /// Common.getByteArray before it is handed to device_getNonce. MasterReset, DeleteKeys and
        /// SMFG_SendCommandNonce call this before signing.
        /// </summary>
        public static RETURN_CODE GetDeviceNonce(string _serialnum, ref byte[] devicenonce)
        {
            byte[] _responsesData = new byte[1];
            byte[] responsedata = new byte[1];
            int timeout = 3000;
            RETURN_CODE rt;
            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                byte[] serialnumber = new byte[1];

                string serialnum = Common.hexStringToString(_serialnum);

                serialnumber = Common.getByteArray(serialnum);

                rt = IDT_Device.sharedController.device_getNonce(serialnumber, ref devicenonce);


            }
            else
            {

                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x91, 0x08, responsedata, ref devicenonce, timeout, false);

            }


            return rt;
        }


        /// <summary>
        /// Variant of SMFG_SendCommandNonce for a nonce the caller already holds. No GetDeviceNonce
        /// call is made here, and the protocol check comes before any device traffic. noncebyte is
        /// used as given.
        /// </summary>
        public static RETURN_CODE SMFG_SendCommandUsingNonce(byte[] commandbyte, byte[] subcommandbyte, byte[] noncebyte, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            byte[] _responsesData = null;
            byte[] responsedata = null;
            int timeout = 3000;

            bool rtn = false;
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;


            }
            else
            {

                // Upper-casing makes the nonce's hex text the same whatever case
                // getHexStringFromBytes returns.
                string _nonce = Common.getHexStringFromBytes(noncebyte).ToUpper();




                string _serialnumber = StringHelper.ASCIItoHex(serialnum);

                string mCommandbyte = Common.getHexStringFromBytes(commandbyte);
                string mSubCommandbyte = Common.getHexStringFromBytes(subcommandbyte);


                // The signed message is, in order: nonce, serial number, command, subcommand and
                // file content. A null fileContent adds nothing, since C# string concatenation
                // treats null as empty, so this one form covers both cases that
                // SMFG_SendCommandNonce writes out separately. Every byte of commandbyte and
                // subcommandbyte is signed, though only the first of each is sent.
                dataTosign = _nonce + _serialnumber + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + fileContent;



                // The hex text goes back to bytes here; pki_SecureMFG turns them into hex text
                // again for the service.
                byte[] commanddata = Common.getByteArray(dataTosign);


                //sign as SMG
                rt = pki_SecureMFG(commanddata, serialnum, ref signdata, ref strResponse);



                // A signing failure is returned with its code; then an empty signature stops the
                // send.
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    return rt;
                if (string.IsNullOrEmpty(signdata))
                {
                    strResponse = "No signature found.";
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
                }


                // Nonce, serial number and command bytes are signed but are not part of this
                // payload; only the file content, if any, and the signature are packed.
                string[] cData;
                if (string.IsNullOrEmpty(fileContent))
                {
                    cData = new string[] { signdata };
                }
                else
                {
                    cData = new string[] { fileContent, signdata };
                }


                string retString = "";
                CommandHelper CH = new CommandHelper();

                rtn = CH.create_IDGCommandString(cData, ref retString, ref strResponse);

                if (!rtn)
                {
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

                }



                responsedata = Common.getByteArray(retString);


                // Each byte array goes to hex text and back, and only index 0 is taken, so one
                // command byte and one subcommand byte reach the device. The reply bytes are not
                // examined; rt from the SDK is the whole result.
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(mCommandbyte)[0], Common.getByteArray(mSubCommandbyte)[0], responsedata, ref _responsesData, timeout, false);





            }


            return rt;
        }

        /// <summary>
        /// Shared path for the nonce-signed wrappers below. The order is fixed: fetch the nonce,
        /// sign it together with serial number and command bytes, then pack and send the signed
        /// fields, so each call fetches and signs its own nonce. The nonce is fetched before the
        /// protocol check, so on another protocol GetDeviceNonce still reaches the device through
        /// device_getNonce before RETURN_CODE_INVALID_PROTOCOL comes back.
        /// </summary>
        public static RETURN_CODE SMFG_SendCommandNonce(byte[] commandbyte, byte[] subcommandbyte, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            byte[] _responsesData = null;
            byte[] responsedata = null;
            int timeout = 3000;

            bool rtn = false;




            byte[] _GetDeviceNonceResponseData = null;
            RETURN_CODE rtGetNonce = GetDeviceNonce(serialnum, ref _GetDeviceNonceResponseData);
            if (rtGetNonce != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rtGetNonce;
            }


            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {
                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;

            }
            else
            {


                string _nonce = Common.getHexStringFromBytes(_GetDeviceNonceResponseData).ToUpper();




                string _serialnumber = StringHelper.ASCIItoHex(serialnum);




                string mCommandbyte = Common.getHexStringFromBytes(commandbyte);
                string mSubCommandbyte = Common.getHexStringFromBytes(subcommandbyte);


                // Both branches yield the same text when fileContent is null or empty, since
                // appending either adds nothing.
                if (string.IsNullOrEmpty(fileContent))
                {
                    dataTosign = _nonce + _serialnumber + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte);
                }
                else
                {
                    dataTosign = _nonce + _serialnumber + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + fileContent;
                }



                byte[] commanddata = Common.getByteArray(dataTosign);


                //sign as SMG
                rt = pki_SecureMFG(commanddata, serialnum, ref signdata, ref strResponse);



                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    return rt;
                if (string.IsNullOrEmpty(signdata))
                {
                    strResponse = "No signature found.";
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
                }


                // The payload is [signdata] when there is no file content, otherwise [fileContent,
                // signdata], so the file content travels in the clear next to its signature.
                string[] cData;
                if (string.IsNullOrEmpty(fileContent))
                {
                    cData = new string[] { signdata };
                }
                else
                {
                    cData = new string[] { fileContent, signdata };
                }

                string retString = "";
                CommandHelper CH = new CommandHelper();

                rtn = CH.create_IDGCommandString(cData, ref retString, ref strResponse);

                if (!rtn)
                {
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

                }



                responsedata = Common.getByteArray(retString);


                // As in SMFG_SendCommandUsingNonce, only index 0 of each command array is sent,
                // and the SDK return code is the only result kept.
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(mCommandbyte)[0], Common.getByteArray(mSubCommandbyte)[0], responsedata, ref _responsesData, timeout, false);






            }


            return rt;
        }



        /// <summary>
        /// Like SMFG_SendCommandNonce, but freshness comes from a validity window instead of a
        /// nonce. No nonce is fetched, and serialnum reaches only the signing service, not the
        /// signed message.
        /// </summary>
        public static RETURN_CODE SMFG_SendCommandTimestamp(byte[] commandbyte, byte[] subcommandbyte, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {



            byte[] _responsesData = null;
            byte[] responsedata = null;
            int timeout = 3000;

            bool rtn = false;



            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {
                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;

            }
            else
            {






                // The window starts now in UTC and ends 30 days later. The two ends come from
                // separate UtcNow reads, so the span is 30 days plus the few ticks between them.
                DateTime nowStart = DateTime.UtcNow;


                string _startUTC = Utility.getStringTimeStamp(nowStart);



                DateTime nowEnd = DateTime.UtcNow.AddDays(30);


                string _endUTC = Utility.getStringTimeStamp(nowEnd);



                // The two formatted stamps are joined, start first. The same string is both signed
                // and sent, so the service and the device see identical text.
                string _UTC = _startUTC + _endUTC;





                string mCommandbyte = Common.getHexStringFromBytes(commandbyte);
                string mSubCommandbyte = Common.getHexStringFromBytes(subcommandbyte);


                // The signed order here is command, subcommand, window and file content, with no
                // nonce and no serial number.
                dataTosign = Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + _UTC + fileContent;



                byte[] commanddata = Common.getByteArray(dataTosign);


                //sign as SMG
                rt = pki_SecureMFG(commanddata, serialnum, ref signdata, ref strResponse);



                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    return rt;
                if (string.IsNullOrEmpty(signdata))
                {
                    strResponse = "No signature found.";
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
                }


                // The window leads the payload: [_UTC, signdata] or [_UTC, fileContent, signdata].
                string[] cData;

                if (string.IsNullOrEmpty(fileContent))
                {
                    cData = new string[] { _UTC, signdata };
                }
                else
                {
                    cData = new string[] { _UTC, fileContent, signdata};
                }



                string retString = "";
                CommandHelper CH = new CommandHelper();

                rtn = CH.create_IDGCommandString(cData, ref retString, ref strResponse);

                if (!rtn)
                {
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

                }



                responsedata = Common.getByteArray(retString);


                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(mCommandbyte)[0], Common.getByteArray(mSubCommandbyte)[0], responsedata, ref _responsesData, timeout, false);






            }


            return rt;
        }


        /// <summary>
        /// For VP3300_USB_HID this is SMFG_SendCommandNonce with 0x91/0x00. Other protocols take an
        /// RKI-framed 0x76/0x2F command: fetch a nonce, build the unsigned frame text, prefix nonce
        /// and serial number, sign, rebuild the frame with the signature and send it through
        /// IDTechComm.
        /// </summary>
        public static RETURN_CODE MasterReset(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;
            string _nonce = "";
            byte[] _GetDeviceNonceResponseData = null;
            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                RKIUtility.RKI rki = new RKIUtility.RKI();
                // This fixed field is passed unchanged to both frame builders, so the signed frame
                // and the sent frame carry the same data.
                string _data = "3072020101316D30";
                rt = GetDeviceNonce(serialnum, ref _GetDeviceNonceResponseData);
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    return rt;
                _nonce = Common.getHexStringFromBytes(_GetDeviceNonceResponseData).ToUpper();
                strResponse = "";


                //SMG_sign
                bool rb;

                string[] cData = { _data };
                // dataTosign first receives the frame text without a signature. The next lines
                // prefix it with nonce and serial number to form the message that is signed.
                rb = rki.createSignCommandString(cData, "0x76", "0x2F", ref dataTosign);

                //sign
                string _serialnumber = StringHelper.ASCIItoHex(serialnum);
                dataTosign = _nonce + _serialnumber + dataTosign;

                // The whole message is upper-cased before signing, so the signed text is
                // upper-case hex whatever the frame builder returned.
                dataTosign = dataTosign.ToUpper();


                byte[] commanddata = Common.getByteArray(dataTosign);
                string signature = "";

                // The signature goes into a local variable; on this route the caller's signdata is
                // not written.
                rt = pki_SecureMFG(commanddata, serialnum, ref signature, ref strResponse);

                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rt;
                }




                string retString = "";
                // Built from the same cData and command bytes as the unsigned frame, now with the
                // signature attached. The nonce and serial-number prefix is not passed to this
                // builder.
                rb = rki.createSignCommandStringWithSignData(cData, "0x76", "0x2F", ref retString, signature);






                byte[] _responsesData = new byte[1];


                byte[] szCmdString = new byte[1];

                szCmdString = Common.getByteArray(retString);


                int timeout = 3000;


                rt = IDTechComm.sendCommand(szCmdString, ref _responsesData, true, timeout);


                // On success strResponse holds the raw reply as hex; the failure branch replaces
                // it with a formatted message.
                strResponse = Common.getHexStringFromBytes(_responsesData);
                if (_responsesData[0] != 0x06 || _responsesData.Length < 2)
                {
                    if ((_responsesData.Length == 3 || _responsesData.Length == 6 || _responsesData.Length == 7) && _responsesData[0] == 0x15)
                        rt = (RETURN_CODE)((_responsesData[1] << 8) + _responsesData[2]);
                    // {0:X} prints without leading zeros, so a code of 0x000B appears as 0xB.
                    strResponse = "SFMG Master Reset Failed Error Code: 0x" + string.Format("{0:X}", (ushort)rt) + ": " + errorCode.getErrorString(rt) + "\r\n";
                    return rt;
                }



            }
            else
            {

                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x00 };

                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);

            }


            return rt;
        }

        /// <summary>
        /// Sends 0x91/0x01 through SMFG_SendCommandNonce; other protocols get
        /// RETURN_CODE_INVALID_PROTOCOL.
        /// </summary>
        public static RETURN_CODE SetUTCNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {

            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {
                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;
            }
            else
            {


                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x01 };



                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);


            }


            return rt;
        }


        /// <summary>
        /// Sends 0x91/0x02 through SMFG_SendCommandNonce. A protocol other than VP3300_USB_HID
        /// returns the initial RETURN_CODE_VALIDATION_FAIL and leaves every ref argument unchanged.
        /// </summary>
        public static RETURN_CODE LoadCertificateNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_VALIDATION_FAIL;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                
            }
            else
            {

                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x02 };




                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);


            }


            return rt;
        }


        /// <summary>
        /// Sends 0x91/0x03 through SMFG_SendCommandNonce; other protocols get
        /// RETURN_CODE_INVALID_PROTOCOL.
        /// </summary>
        public static RETURN_CODE DeleteCertNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {

            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;
            }
            else
            {


                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x03 };



                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);


            }


            return rt;
        }


        /// <summary>
        /// Sends 0x91/0x04, the same pair as SMFG_SetCRL. Here the signature is produced through
        /// the nonce path instead of arriving inside the caller's fields.
        /// </summary>
        public static RETURN_CODE SetCRLNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {

            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;
            }
            else
            {


                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x04 };



                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);


            }


            return rt;
        }


        /// <summary>
        /// On VP3300_USB_HID this sends 0x91/0x09 through SMFG_SendCommandNonce. Other protocols
        /// follow the MasterReset route with command 0x76/0x41 and no data fields; cData stays null
        /// for both frame builders.
        /// </summary>
        public static RETURN_CODE DeleteKeys(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;
            byte[] _GetDeviceNonceResponseData = null;
            string _nonce = "";

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                RKIUtility.RKI rki = new RKIUtility.RKI();

                rt = GetDeviceNonce(serialnum, ref _GetDeviceNonceResponseData);
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rt;
                }
                _nonce = Common.getHexStringFromBytes(_GetDeviceNonceResponseData).ToUpper();

                bool rb;

                string[] cData = null;
                rb = rki.createSignCommandString(cData, "0x76", "0x41", ref dataTosign);

                string _serialnumber = StringHelper.ASCIItoHex(serialnum);
                dataTosign = _nonce + _serialnumber + dataTosign;

                dataTosign = dataTosign.ToUpper();


                byte[] commanddata = Common.getByteArray(dataTosign);
                string signature = "";

                rt = pki_SecureMFG(commanddata, serialnum, ref signature, ref strResponse);

                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rt;
                }




                string retString = "";
                rb = rki.createSignCommandStringWithSignData(cData, "0x76", "0x41", ref retString, signature);






                byte[] _responsesData = new byte[1];


                byte[] szCmdString = new byte[1];

                szCmdString = Common.getByteArray(retString);


                int timeout = 3000;


                rt = IDTechComm.sendCommand(szCmdString, ref _responsesData, true, timeout);


                strResponse = Common.getHexStringFromBytes(_responsesData);
                if (_responsesData[0] != 0x06 || _responsesData.Length < 2)
                {
                    if ((_responsesData.Length == 3 || _responsesData.Length == 6 || _responsesData.Length == 7) && _responsesData[0] == 0x15)
                        rt = (RETURN_CODE)((_responsesData[1] << 8) + _responsesData[2]);
                    // Same reply rules and message format as MasterReset, with its own label.
                    strResponse = "SFMG Delete All Keys Failed Error Code: 0x" + string.Format("{0:X}", (ushort)rt) + ": " + errorCode.getErrorString(rt) + "\r\n";
                    return rt;
                }








            }
            else
            {

                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x09 };



                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);

            }


            return rt;


        }


        /// <summary>
        /// Sends 0x91/0x12 through SMFG_SendCommandNonce; other protocols get
        /// RETURN_CODE_INVALID_PROTOCOL.
        /// </summary>
        public static RETURN_CODE SetParameterNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {

            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;
            }
            else
            {


                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x12 };



                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);


            }


            return rt;
        }



        /// <summary>
        /// Sends 0x91/0x13 through SMFG_SendCommandNonce; other protocols get
        /// RETURN_CODE_INVALID_PROTOCOL.
        /// </summary>
        public static RETURN_CODE SetWhiteListNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {

            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;
            }
            else
            {


                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x13 };



                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);


            }


            return rt;
        }


        /// <summary>
        /// Sends 0x91/0x14 through SMFG_SendCommandNonce; other protocols get
        /// RETURN_CODE_INVALID_PROTOCOL.
        /// </summary>
        public static RETURN_CODE ClearWhitelistNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {

            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {
                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;
            }
            else
            {

                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x14 };



                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);


            }


            return rt;
        }


        /// <summary>
        /// Sends 0x91/0x15 through SMFG_SendCommandTimestamp, so the signed message carries the
        /// 30-day window rather than a nonce.
        /// </summary>
        public static RETURN_CODE SetWhiteListTimeStamp(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {

            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol != DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                rt = RETURN_CODE.RETURN_CODE_INVALID_PROTOCOL;
            }
            else
            {


                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x15 };



                rt = SMFG_SendCommandTimestamp(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);


            }


            return rt;
        }

        /// <summary>
        /// There are three outcomes by protocol. VP3300_USB_HID sends 0x91/0x16 through
        /// SMFG_SendCommandTimestamp. DYNAMAX_USB_HID builds, signs and sends an RKI frame with
        /// command 0x76/0xF9. Any other protocol returns RETURN_CODE_VALIDATION_FAIL with the ref
        /// arguments unchanged.
        /// </summary>
        public static RETURN_CODE LoadCertificateTimestamp(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_VALIDATION_FAIL;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol == DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

                byte[] commandbyte = { 0x91 };

                byte[] subcommandbyte = { 0x16 };



                rt = SMFG_SendCommandTimestamp(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);

            }
            else if (protocol == DEVICE_PROTOCOL_Types.DYNAMAX_USB_HID)
            {
                RKIUtility.RKI rki = new RKIUtility.RKI();


                DateTime nowStart = DateTime.UtcNow;


                // The window here uses getStringDate_NGA rather than getStringTimeStamp, and no
                // nonce or serial number is prefixed: the frame text itself is what gets signed.
                string _startUTC = Utility.getStringDate_NGA(nowStart);



                DateTime nowEnd = DateTime.UtcNow.AddDays(30);


                string _endUTC = Utility.getStringDate_NGA(nowEnd);





                // Window and file content are the frame's two fields. The same array feeds both
                // builders, so the sent frame carries the data that was signed.
                string[] cData = { _startUTC + _endUTC, fileContent };
                bool rb;
                rb = rki.createSignCommandString(cData, "0x76", "0xF9", ref dataTosign);






                byte[] commanddata = Common.getByteArray(dataTosign);


                // On this route the signature is written to the caller's signdata and then passed
                // to the second frame builder as returned.
                rt = pki_SecureMFG(commanddata, serialnum, ref signdata, ref strResponse);

                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    return rt;




                string retString = "";
                rb = rki.createSignCommandStringWithSignData(cData, "0x76", "0xF9", ref retString, signdata);






                byte[] _responsesData = new byte[1]; //to set preset value

                byte[] szCmdString = new byte[1];
                szCmdString = Common.getByteArray(retString);


                int timeout = 3000;


                rt = IDTechComm.sendCommand(szCmdString, ref _responsesData, true, timeout);


                strResponse = Common.getHexStringFromBytes(_responsesData);
                if (_responsesData[0] != 0x06 || _responsesData.Length < 2)
                {
                    if ((_responsesData.Length == 3 || _responsesData.Length == 6 || _responsesData.Length == 7) && _responsesData[0] == 0x15)
                        rt = (RETURN_CODE)((_responsesData[1] << 8) + _responsesData[2]);
                    // On failure the raw hex reply stays in front of the error line, so
                    // strResponse shows both.
                    strResponse = "Command Response: " + strResponse;
                    strResponse += "\r\nSMFG Load Certificate Failed Error Code: 0x" + string.Format("{0:X}", (ushort)rt) + ": " + errorCode.getErrorString(rt) + "\r\n";

                    return rt;
                }

            }



            return rt;
        }




        /// <summary>
        /// Sends one fixed, pre-built hex frame with no protocol check and no signing. Success
        /// depends only on the SDK return code. The reply bytes are discarded, and on failure
        /// strResponse is set by RunDeviceSendCommand.
        /// </summary>
        public static RETURN_CODE StartSecureTask(ref string strResponse)
        {
            byte[] response = null;
            string strData = "5669564F7465636832001200000100B8CA";
            RETURN_CODE stReturnCode = RETURN_CODE.RETURN_CODE_DO_FAILED;

            bool result = RunDeviceSendCommand(strData, ref response, ref strResponse);
            if (result == true)
            {
                stReturnCode = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }

            return stReturnCode;
        }

        /// <summary>
        /// Only DYNAMAX_USB_HID sends anything: a fixed hex command through IDTechComm with the
        /// caller's timeout. Every other protocol returns RETURN_CODE_VALIDATION_FAIL with data and
        /// strResponse unchanged. On success data holds the raw reply, including the leading 0x06,
        /// and rt is the transport code.
        /// </summary>
        public static RETURN_CODE GetCACert(int timeout, ref byte[] data, ref string strResponse)
        {
            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_VALIDATION_FAIL;
            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol == DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

            }
            else if (protocol == DEVICE_PROTOCOL_Types.DYNAMAX_USB_HID)
            {
                string strData = "76463401000F";



                byte[] commanddata = new byte[1];
                commanddata = Common.getByteArray(strData);


                rt = IDTechComm.sendCommand(commanddata, ref data, true, timeout);

                strResponse = "Command: " + strData + "\r\n";

                // The reply is shown as UTF-8 text, not hex, so bytes that do not form valid UTF-8
                // come out as replacement characters.
                strResponse += "Response: " + System.Text.Encoding.UTF8.GetString(data);


                if (data[0] != 0x06 || data.Length < 2)
                {
                    if ((data.Length == 3 || data.Length == 6 || data.Length == 7) && data[0] == 0x15)
                        rt = (RETURN_CODE)((data[1] << 8) + data[2]);
                    // The failure text replaces the response text built above, so the raw reply is
                    // not shown.
                    strResponse = "Command: " + strData + "\r\n";
                    strResponse += "GET CA Certificate Failed Error Code: 0x" + string.Format("{0:X}", (ushort)rt) + ": " + errorCode.getErrorString(rt) + "\r\n";
                    return rt;
                }

            }



            return rt;
        }

        /// <summary>
        /// Same as GetCACert except for the last byte of the fixed command; its failure text also
        /// reuses the GetCACert label.
        /// </summary>
        public static RETURN_CODE GetSubCACert(int timeout, ref byte[] data, ref string strResponse)
        {
            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_VALIDATION_FAIL;
            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            if (protocol == DEVICE_PROTOCOL_Types.VP3300_USB_HID)
            {

            }
            else if (protocol == DEVICE_PROTOCOL_Types.DYNAMAX_USB_HID)
            {
                string strData = "76463401000D";



                byte[] commanddata = new byte[1];
                commanddata = Common.getByteArray(strData);


                rt = IDTechComm.sendCommand(commanddata, ref data, true, timeout);

                strResponse = "Command: " + strData + "\r\n";

                strResponse += "Response: " + System.Text.Encoding.UTF8.GetString(data);


                if (data[0] != 0x06 || data.Length < 2)
                {
                    if ((data.Length == 3 || data.Length == 6 || data.Length == 7) && data[0] == 0x15)
                        rt = (RETURN_CODE)((data[1] << 8) + data[2]);
                    strResponse = "Command: " + strData + "\r\n";
                    strResponse += "GET CA Certificate Failed Error Code: 0x" + string.Format("{0:X}", (ushort)rt) + ": " + errorCode.getErrorString(rt) + "\r\n";
                    return rt;
                }

            }



            return rt;
        }

        /// <summary>
        /// Sends hexString as a data command with a fixed 15000 ms timeout and reduces the SDK code
        /// to true or false. The SDK fills response. strResponse is written only on failure, so on
        /// success the caller's text is left as it was.
        /// </summary>
        public static bool RunDeviceSendCommand(string hexString, ref byte[] response, ref string strResponse)
        {
            RETURN_CODE rc = IDT_Device.SharedController.device_sendDataCommand_ext(hexString, false, ref response, 15000, false);

            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return true;
            }
            else
            {
                strResponse = "Command failed. Error Code: 0x" + string.Format("{0:X}", (ushort)rc) + ": " + errorCode.getErrorString(rc) + "\r\n";

                return false;
            }
        }


        /// <summary>
        /// Gets a signature for commandData from the CertService web service. The bytes are sent as
        /// upper-case hex in DataContent. The header also carries serialnum, plus the Windows
        /// domain and user name of the running process as user name, token and echo text. Any reply
        /// whose text contains "errorlist" gives RETURN_CODE_DO_FAILED. Any exception, including
        /// one from a null commandData, is caught: response becomes "Error: " plus the message, and
        /// the code is RETURN_CODE_DO_FAILED.
        /// </summary>
        public static RETURN_CODE pki_SecureMFG(byte[] commandData, string serialnum, ref string _signdata, ref string response)
        {

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            try
            {


                // Empty input fails without calling the service and leaves _signdata and response
                // unchanged.
                if (commandData.Length == 0)
                {
                    rt = RETURN_CODE.RETURN_CODE_DO_FAILED;

                }
                else
                {

                    string fieldToSign = Common.getHexStringFromBytes(commandData);
                    // The domain and user name are joined by a backslash; the same text fills
                    // Username, AuthenticatedToken and EchoMsg.
                    string userName = Environment.UserDomainName + "\\" + Environment.UserName;
                    CertService certRequest = new CertService();

                    SecuredWebServiceHeader authentication = new SecuredWebServiceHeader();
                    authentication.Username = Environment.UserDomainName + "\\" + Environment.UserName;
                    authentication.Password = "";

                    authentication.DeviceSerialNumber = serialnum;


                    authentication.AuthenticatedToken = userName;
                    authentication.EchoMsg = userName;


                    authentication.DataContent = fieldToSign.ToUpper();

                    certRequest.SecuredWebServiceHeaderValue = authentication;

                    // The ToString() text of the service result is used as-is as the signature; on
                    // success response is not written.
                    String signature = certRequest.MFGCommandSigning().ToString();


                    if (signature.Contains("errorlist"))
                    {
                        rt = RETURN_CODE.RETURN_CODE_DO_FAILED;
                    }


                    // Assigned even when the reply was an error; callers check the returned code
                    // before they take it as a signature.
                    _signdata = signature;

                    

                }





            }
            catch (Exception ex)
            {
                // Only response is written here; _signdata keeps whatever value it held before the
                // call.
                response = "Error: " + ex.Message;
                rt = RETURN_CODE.RETURN_CODE_DO_FAILED;
            }
            return rt;
        }

    }
}
