namespace Repositorio.Services.WS.Unidocs.AutenticacaoWS
{
    [System.Web.Services.WebServiceBindingAttribute(Name = "WsAutenticacaoSoap", Namespace = "http://www.edi-services.example/ediws")]
    public partial class WsAutenticacao : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
    }
}
