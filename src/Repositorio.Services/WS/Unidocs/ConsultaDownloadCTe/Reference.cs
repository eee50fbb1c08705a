namespace Repositorio.Services.WS.Unidocs.ConsultaDownloadCTe
{
    [System.Web.Services.WebServiceBindingAttribute(Name = "WsConsultaDownloadCTeSoap", Namespace = "http://www.edi-services.example/ediws")]
    public partial class WsConsultaDownloadCTe : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
    }
}
