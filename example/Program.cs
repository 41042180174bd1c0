using System;
using IDTechSDK;
using SelnoLor;

namespace SelnoLorExample
{
    /// <summary>
    /// Plays a VP3300 reader with the reader stand-in, then sets its clock with a nonce-signed
    /// command through the signing service named in App.config.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            byte[] nonce = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
            byte[] ack = { 0x06, 0x00 };
            StandInReader.Play(DEVICE_PROTOCOL_Types.VP3300_USB_HID, nonce, ack);

            string dataTosign = "", signdata = "", strResponse = "";
            RETURN_CODE rt = SMFG.SetUTCNonce("SN12345678", StringHelper.getUTCDateString(), ref dataTosign, ref signdata, ref strResponse);

            Console.WriteLine("Return code: 0x" + ((ushort)rt).ToString("X4") + " " + errorCode.getErrorString(rt));
            Console.WriteLine("dataTosign:  " + dataTosign);
            Console.WriteLine("signdata:    " + signdata);
            Console.WriteLine("strResponse: " + strResponse);
            foreach (byte[] sent in StandInReader.Sent)
                Console.WriteLine("Reader got:  " + Common.getHexStringFromBytes(sent).ToUpper());
        }
    }
}
