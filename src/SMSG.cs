/*
 * Builds device commands, signed or already prepared by the caller, and sends them through
 * IDT_Device.SharedController, but only when the connected protocol is the audio jack; every
 * public method except pki_SecureMSG returns RETURN_CODE_DO_NOTHING otherwise. The first four
 * methods take prepared data, wrap it with CommandHelper.create_IDGCommandString (all but the
 * clear call) and send command 0x93 with a fixed sub-command. The nonce and timestamp paths build
 * a hex string to sign, get a signature from pki_SecureMSG, which calls the CertService MSGSigning
 * web method, then wrap payload and signature the same way before sending. The small nonce
 * wrappers only fix the command and sub-command bytes for SMSG_SendCommandNonce.
 */
using System;
using SelnoLor.PKIService;
using IDTechSDK;
using RKIUtility;

namespace SelnoLor
{
    /// <summary>
    /// All members are static and the class has no fields, so calls keep no state between them
    /// apart from the shared device controller they use.
    /// </summary>
    public class SMSG
    {
        /// <summary>
        /// Sends the caller's array as command 0x93 sub-command 0x00; the device reply lands in the
        /// local cmdBuild, which is discarded, so only the return code reports the outcome.
        /// </summary>
        public static RETURN_CODE SMSG_ActivatedRemoval(String[] ArrayString, ref String strResponse)// without SerialNumber
        {
            byte[] cmdBuild = null;
            byte[] commandData;
            int responseTimeout = 3000;
            bool blnResultFinal = false;
            RETURN_CODE rt;

            // Other transports are not handled: the method returns DO_NOTHING before any input is
            // checked, so strResponse stays untouched.
            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            if(protocolType != DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_NOTHING;
                return rt;
            }


            // ArrayString must hold at least one element, because index 0 is read without a length
            // check; a null or empty first element fails here before the device is contacted.
            if (string.IsNullOrEmpty(ArrayString[0]))
            {
                strResponse = "No signature found.";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            /////////////////////////

            String sCommandString = "";
            CommandHelper command = new CommandHelper();
            // On false, strResponse keeps whatever text the helper wrote, and no command is sent.
            blnResultFinal = command.create_IDGCommandString(ArrayString, ref sCommandString, ref strResponse);
            if (blnResultFinal == false)
            {
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            ////////////////////////


            commandData = Common.getByteArray(sCommandString);           

            // Sub-command 0x00 is what separates this call from SMSG_SetMSRWhitelist (0x01) and
            // SMSG_SetWhitelist (0x03), which otherwise run the same steps.
            rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                                                0x93,
                                                0x00,
                                                commandData,
                                                ref cmdBuild,
                                                responseTimeout,
                                                false);


            return rt;
        }

        /// <summary>
        /// Same steps as SMSG_ActivatedRemoval, differing only in sub-command 0x01.
        /// </summary>
        public static RETURN_CODE SMSG_SetMSRWhitelist(String[] ArrayString, ref String strResponse)// without SerialNumber
        {
            byte[] cmdBuild = null;
            byte[] commandData;
            int responseTimeout = 3000;
            bool blnResultFinal = false;
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            if (protocolType != DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_NOTHING;
                return rt;
            }


            if (string.IsNullOrEmpty(ArrayString[0]))
            {
                strResponse = "No signature found.";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            /////////////////////////

            String sCommandString = "";
            CommandHelper command = new CommandHelper();
            blnResultFinal = command.create_IDGCommandString(ArrayString, ref sCommandString, ref strResponse);
            if (blnResultFinal == false)
            {
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            ////////////////////////


            commandData = Common.getByteArray(sCommandString);           

            rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                                                0x93,
                                                0x01,
                                                commandData,
                                                ref cmdBuild,
                                                responseTimeout,
                                                false);


            return rt;
        }


        /// <summary>
        /// Sends data as given, without signing, wrapping or an empty check, as command 0x93
        /// sub-command 0x02, and allows 5000 for the reply instead of the 3000 used elsewhere.
        /// </summary>
        public static RETURN_CODE SMSG_ClearMSRWhitelist(byte[] data)// without SerialNumber
        {
            byte[] cmdBuild = null;
            int responseTimeout = 5000;
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            if (protocolType != DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_NOTHING;
                return rt;
            }


            rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                                                0x93,
                                                0x02,
                                                data,
                                                ref cmdBuild,
                                                responseTimeout,
                                                false);


            return rt;
        }

        /// <summary>
        /// Same steps as SMSG_ActivatedRemoval with sub-command 0x03; SetWhiteListNonce sends the
        /// same sub-command through the signed nonce path.
        /// </summary>
        public static RETURN_CODE SMSG_SetWhitelist(String[] ArrayString, ref String strResponse)
        {
            byte[] cmdBuild = null;
            byte[] commandData;
            int responseTimeout = 3000;
            bool blnResultFinal = false;
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            if (protocolType != DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_NOTHING;
                return rt;
            }


            if (string.IsNullOrEmpty(ArrayString[0]))
            {
                strResponse = "No signature found.";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            /////////////////////////

            String sCommandString = "";
            CommandHelper command = new CommandHelper();
            blnResultFinal = command.create_IDGCommandString(ArrayString, ref sCommandString, ref strResponse);
            if (blnResultFinal == false)
            {
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

            ////////////////////////


            commandData = Common.getByteArray(sCommandString);           

            rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                                                0x93,
                                                0x03,
                                                commandData,
                                                ref cmdBuild,
                                                responseTimeout,
                                                false);


            return rt;
        }

        /// <summary>
        /// Signs and sends one command bound to the device's current nonce and serial number;
        /// dataTosign and signdata are handed back so the caller can see what was signed and what
        /// the signing service returned.
        /// </summary>
        public static RETURN_CODE SMSG_SendCommandNonce(byte[] commandbyte, byte[] subcommandbyte, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)// General CommandNonce with general SerialNumber
        {
            byte[] cmdBuild = null;
            byte[] commandData;
            int responseTimeout = 3000;
            bool blnResultFinal = false;

            string stSN = "";
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            if (protocolType != DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_NOTHING;
                return rt;
            }
                        
            byte[] arrayByteData = null;
            // Any non-success code from the nonce request is returned unchanged, and nothing is
            // signed or sent.
            rt = SMFG.GetDeviceNonce(serialnum, ref arrayByteData);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            string snonce = Common.getHexStringFromBytes(arrayByteData).ToUpper();
            string scommandbyte = Common.getHexStringFromBytes(commandbyte);
            string subscommandbyte = Common.getHexStringFromBytes(subcommandbyte);
            stSN = StringHelper.ASCIItoHex(serialnum);

            // Signed order is nonce, serial, command, sub-command, then fileContent as given; for
            // example nonce bytes 01 02, serial "A", command 0x93 and sub-command 0x05 with empty
            // fileContent give "0102" + "41" + "93" + "05" = "0102419305".
            dataTosign = snonce + stSN + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + fileContent;

            // Upper-casing the whole string makes the signed text independent of the lower-case
            // digits ASCIItoHex produces and of the case of fileContent.
            dataTosign = dataTosign.ToUpper();
            byte[] command_Build = Common.getByteArray(dataTosign);

            rt = SMSG.pki_SecureMSG(command_Build, ref signdata);
            // A signing failure is returned with its code; then an empty signature stops the send.
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;
            if (string.IsNullOrEmpty(signdata))
            {
                strResponse = "No signature found.";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }

        
            string[] arraycommand;
            // Without fileContent the wrapped payload is the signature alone; with it, fileContent
            // comes first and the signature last.
            if (string.IsNullOrEmpty(fileContent))
            {
                arraycommand = new string[1];
                arraycommand[0] = signdata;
                
            }
            else
            {
                arraycommand = new string[2];
                arraycommand[0] = fileContent;
                arraycommand[1] = signdata;
            }
            
            String sCommandString = "";
            CommandHelper command = new CommandHelper();

            blnResultFinal = command.create_IDGCommandString(arraycommand, ref sCommandString, ref strResponse);

            if (blnResultFinal == false)
            {
                return RETURN_CODE.RETURN_CODE_ERROR;
            }


            commandData = Common.getByteArray(sCommandString);

            // Command and sub-command take a hex round trip and only the first byte of each array
            // is used, so any further bytes in commandbyte or subcommandbyte are included in the
            // signed text but not in the command header.
            rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                                                                Common.getByteArray(scommandbyte)[0],
                                                                Common.getByteArray(subscommandbyte)[0],
                                                                commandData,
                                                                ref cmdBuild,
                                                                responseTimeout,
                                                                false);
                   
                                                

            return rt;
        }
        
        /// <summary>
        /// Works like SMSG_SendCommandNonce, but binds the signature to a pair of UTC timestamps,
        /// the current time and 30 days later, instead of a device nonce, so no serial number is
        /// needed.
        /// </summary>
        public static RETURN_CODE SMSG_SendCommandTimestamp(byte[] commandbyte, byte[] subcommandbyte, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            byte[] cmdBuild = null;
            byte[] commandData;
            int responseTimeout = 3000;
            bool blnResultFinal = false;
            
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            if (protocolType != DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_NOTHING;
                return rt;
            }


            DateTime now = DateTime.UtcNow;
            string timestamp = Utility.getStringTimeStamp(now);
            // The end stamp reads the clock a second time, so it lies 30 days after a moment
            // marginally later than the start stamp.
            DateTime dtime = DateTime.UtcNow.AddDays(30);
            string endtimestamp = Utility.getStringTimeStamp(dtime);
            string strtimestamp = timestamp + endtimestamp;
            string scommandbyte = Common.getHexStringFromBytes(commandbyte);
            string subscommandbyte = Common.getHexStringFromBytes(subcommandbyte);
            // Signed order is command, sub-command, both timestamps, then fileContent; in the
            // nonce path the header bytes come after the nonce and serial instead.
            dataTosign = Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + strtimestamp + fileContent;
            dataTosign = dataTosign.ToUpper();
            byte[] command_Build = Common.getByteArray(dataTosign);

            rt = SMSG.pki_SecureMSG(command_Build, ref signdata);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;
            if (string.IsNullOrEmpty(signdata))
            {
                strResponse = "No signature found.";
                return RETURN_CODE.RETURN_CODE_ERROR;
            }


            // The payload always has three parts, in the order timestamps, fileContent and
            // signature, and fileContent is included even when it is empty.
            string[] arraycommand = new string[3];
            arraycommand[0] = strtimestamp;
            arraycommand[1] = fileContent;
            arraycommand[2] = signdata;
            
            String sCommandString = "";
            CommandHelper command = new CommandHelper();

            blnResultFinal = command.create_IDGCommandString(arraycommand, ref sCommandString, ref strResponse);

            if (blnResultFinal == false)
            {
                return RETURN_CODE.RETURN_CODE_ERROR;
            }


            commandData = Common.getByteArray(sCommandString);

            rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(
                                                                Common.getByteArray(scommandbyte)[0],
                                                                Common.getByteArray(subscommandbyte)[0],
                                                                commandData,
                                                                ref cmdBuild,
                                                                responseTimeout,
                                                                false);


            return rt;
        }
        
        /// <summary>
        /// Sends commandData as upper-case hex to the CertService MSGSigning web method and puts
        /// the service's text result in response.
        /// </summary>
        public static RETURN_CODE pki_SecureMSG(byte[] commandData, ref string response)
        {
            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            string userName;

            try
            {
                // An empty array returns FAIL_DEVICE_NO_RESPONSE without calling the service and
                // leaves response as it was; a null array throws on Length and ends in the catch
                // below.
                if (commandData.Length <= 0)
                {
                    rt = RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE;
                }
                else
                {                    
                    string hexstr = Common.getHexStringFromBytes(commandData);
                    // The header identifies the caller by the process's domain and user name,
                    // which also fill AuthenticatedToken and EchoMsg.
                    userName = System.Environment.UserDomainName + "\\" + System.Environment.UserName;

                    CertService certService = new CertService();
                    SecuredWebServiceHeader sWSH = new SecuredWebServiceHeader();

                    sWSH.Username = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
                    sWSH.Password = "";
                    sWSH.DeviceSerialNumber = "0";
                    sWSH.AuthenticatedToken = userName;
                    sWSH.EchoMsg = userName;
                    sWSH.DataContent = hexstr.ToUpper();
                    
                    certService.SecuredWebServiceHeaderValue = sWSH;

                    response = certService.MSGSigning().ToString();



                    // Service-side errors come back as text rather than an exception; any reply
                    // containing "errorlist" is reported as a failure, though response still holds
                    // that text.
                    if (response.Contains("errorlist"))
                    {
                        rt = RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE;
                    }                    
                }                
            }          
            catch (Exception ex)
            {
                // On exception response holds "Error: " and the message; callers check the
                // returned code before they take it as a signature.
                response = "Error: " + ex.Message;
                rt = RETURN_CODE.RETURN_CODE_FAIL_DEVICE_NO_RESPONSE;
            }

            return rt;                        
        }

        /// <summary>
        /// Runs the nonce path with command 0x93 sub-command 0x00, the same pair
        /// SMSG_ActivatedRemoval sends unsigned; its protocol check repeats the one inside
        /// SMSG_SendCommandNonce.
        /// </summary>
        public static RETURN_CODE ActivateRemovalNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)// Activate Removal Nonce
        {
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            if (protocolType != DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_NOTHING;
                return rt;
            }


            byte[] commandbyte = { 0x93 };            
            byte[] subcommandbyte = { 0x00 };
            rt = SMSG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            return rt;
        }

        /// <summary>
        /// Nonce path with sub-command 0x03, matching SMSG_SetWhitelist.
        /// </summary>
        public static RETURN_CODE SetWhiteListNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            if (protocolType != DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_NOTHING;
                return rt;
            }


            byte[] commandbyte = { 0x93 };
            byte[] subcommandbyte = { 0x03 };
            rt = SMSG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            return rt;
        }

        /// <summary>
        /// Nonce path with sub-command 0x04, a value none of the unsigned methods here sends; the
        /// unsigned clear uses 0x02.
        /// </summary>
        public static RETURN_CODE ClearWhiteListNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            if (protocolType != DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_NOTHING;
                return rt;
            }


            byte[] commandbyte = { 0x93 };
            byte[] subcommandbyte = { 0x04 };
            rt = SMSG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            return rt;
        }


        
        /// <summary>
        /// Nonce path with sub-command 0x05; this method adds no time value of its own, so anything
        /// signed beyond nonce, serial and header bytes comes from fileContent.
        /// </summary>
        public static RETURN_CODE SetUTCNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;

            DEVICE_PROTOCOL_Types protocolType = IDT_Device.getProtocolType();
            if (protocolType != DEVICE_PROTOCOL_Types.IDT_DEVICE_AUDIO_JACK)
            {
                rt = RETURN_CODE.RETURN_CODE_DO_NOTHING;
                return rt;
            }


            byte[] commandbyte = { 0x93 };
            byte[] subcommandbyte = { 0x05 };
            rt = SMSG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            return rt;
        }
    }
}
