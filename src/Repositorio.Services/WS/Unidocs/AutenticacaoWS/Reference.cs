/*
 * SOAP proxy whose only method sends the CNPJ, user and password to the Autenticar operation and
 * returns the string result as received, without interpreting it.
 */
namespace Repositorio.Services.WS.Unidocs.AutenticacaoWS
{
    [System.Web.Services.WebServiceBindingAttribute(Name = "WsAutenticacaoSoap", Namespace = "http://www.edi-services.example/ediws")]
    public partial class WsAutenticacao : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/Autenticar", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string Autenticar(string cnpj, string usuario, string senha)
        {
            object[] results = this.Invoke("Autenticar", new object[] { cnpj, usuario, senha });
            // This is null when the response has no result element.
            return ((string)(results[0]));
        }
    }
}
