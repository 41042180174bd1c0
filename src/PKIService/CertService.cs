using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace SelnoLor.PKIService
{
    /// <summary>
    /// Client of the certificate signing web service (SOAP 1.1, document/literal). Its Url comes
    /// from the appSettings key SelnoLor_PKIService_CertService of the calling program's config,
    /// read from the file itself: once System.Web is loaded, ConfigurationManager.AppSettings may
    /// answer from another configuration system (seen on Mono).
    /// </summary>
    [WebServiceBinding(Name = "CertServiceSoap", Namespace = "http://tempuri.org/")]
    public class CertService : SoapHttpClientProtocol
    {
        public SecuredWebServiceHeader SecuredWebServiceHeaderValue;

        public CertService()
        {
            this.Url = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["SelnoLor_PKIService_CertService"].Value;
        }

        [SoapHeader("SecuredWebServiceHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/MFGCommandSigning", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string MFGCommandSigning()
        {
            object[] results = this.Invoke("MFGCommandSigning", new object[0]);
            return (string)results[0];
        }

        [SoapHeader("SecuredWebServiceHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/MSGSigning", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string MSGSigning()
        {
            object[] results = this.Invoke("MSGSigning", new object[0]);
            return (string)results[0];
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    [XmlRoot(Namespace = "http://tempuri.org/", IsNullable = false)]
    public class SecuredWebServiceHeader : SoapHeader
    {
        public string Username;
        public string Password;
        public string DeviceSerialNumber;
        public string AuthenticatedToken;
        public string EchoMsg;
        public string DataContent;
    }
}
