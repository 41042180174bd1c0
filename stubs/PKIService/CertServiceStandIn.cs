// Stand-in for the certificate signing web service that SelnoLor.PKIService.CertService calls.
// The real service can't be had here: this one serves its two SOAP 1.1 calls, MFGCommandSigning
// and MSGSigning, over HTTP on this machine, and really signs the DataContent of the
// SecuredWebServiceHeader (RSA key made at start, SHA-256, PKCS#1 v1.5), answering the signature as
// upper-case hex, or <errorlist><error>reason</error></errorlist> when it refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace PKIServiceStandIn
{
    public class CertServiceStandIn
    {
        public const string DefaultUrl = "http://127.0.0.1:8731/";

        /// <summary>
        /// The user names allowed to sign; null lets any named user sign.
        /// </summary>
        public ICollection<string> Users;

        /// <summary>
        /// The signing key, made at start.
        /// </summary>
        public readonly RSA Key = new RSACryptoServiceProvider(2048);

        readonly HttpListener listener = new HttpListener();

        public CertServiceStandIn(string url)
        {
            listener.Prefixes.Add(url);
        }

        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : DefaultUrl;
            new CertServiceStandIn(url).Start();
            Console.WriteLine("Signing service stand-in listening on " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                string request = new StreamReader(context.Request.InputStream).ReadToEnd();
                string method = "";
                string result;
                try
                {
                    XmlDocument envelope = new XmlDocument();
                    envelope.XmlResolver = null;
                    envelope.LoadXml(request);
                    XmlNode call = envelope.SelectSingleNode("//*[local-name()='Body']/*");
                    method = call == null ? "" : call.LocalName;
                    result = Answer(method, envelope.SelectSingleNode("//*[local-name()='SecuredWebServiceHeader']"));
                }
                catch (XmlException ex)
                {
                    result = Refusal(ex.Message);
                }
                Console.WriteLine(DateTime.Now.ToString("s") + " " + method + ": " + (result.Contains("errorlist") ? result : "signed"));
                byte[] body = Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                    "<" + method + "Response xmlns=\"http://tempuri.org/\"><" + method + "Result>" + SecurityElement.Escape(result) +
                    "</" + method + "Result></" + method + "Response></soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        string Answer(string method, XmlNode header)
        {
            if (method != "MFGCommandSigning" && method != "MSGSigning") return Refusal("Unknown method " + method + ".");
            if (header == null) return Refusal("No SecuredWebServiceHeader.");
            string user = Field(header, "Username");
            if (user == "") return Refusal("No user name.");
            if (Users != null && !Users.Contains(user)) return Refusal("User " + user + " may not sign.");
            string data = Field(header, "DataContent");
            if (data == "" || data.Length % 2 != 0 || !data.All(Uri.IsHexDigit)) return Refusal("DataContent is not hex.");
            byte[] bytes = Enumerable.Range(0, data.Length / 2).Select(i => Convert.ToByte(data.Substring(2 * i, 2), 16)).ToArray();
            byte[] signature = Key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return string.Concat(signature.Select(b => b.ToString("X2")));
        }

        static string Field(XmlNode header, string name)
        {
            XmlNode node = header.SelectSingleNode("*[local-name()='" + name + "']");
            return node == null ? "" : node.InnerText;
        }

        static string Refusal(string reason)
        {
            return "<errorlist><error>" + SecurityElement.Escape(reason) + "</error></errorlist>";
        }
    }
}
