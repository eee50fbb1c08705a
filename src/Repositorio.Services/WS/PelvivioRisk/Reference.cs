/*
 * One-operation SOAP proxy: CancelarGerenciamentoRisco sends the sequence number and the
 * justification as a wrapped document/literal request through the inherited Invoke, and returns a
 * RetornoGerenciamentoRisco whose only field, Mensagem, XmlSerializer fills from the response.
 */
namespace Services.WS.PelvivioRisk
{
    [System.Web.Services.WebServiceBindingAttribute(Name = "PelvivioRiskSoap", Namespace = "http://www.edi-services.example/ediws")]
    public partial class PelvivioRisk : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/CancelarGerenciamentoRisco", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoGerenciamentoRisco CancelarGerenciamentoRisco(long sequencia, string justificativa)
        {
            object[] results = this.Invoke("CancelarGerenciamentoRisco", new object[] { sequencia, justificativa });
            // If the response carries no result element, the cast yields null, so Mensagem can
            // only be read after a null check.
            return ((RetornoGerenciamentoRisco)(results[0]));
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public partial class RetornoGerenciamentoRisco
    {
        public string Mensagem { get; set; }
    }
}
