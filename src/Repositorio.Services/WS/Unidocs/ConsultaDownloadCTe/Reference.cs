/*
 * SOAP proxy that asks the ConsultarDownloadCTe operation for documents by session id, emission
 * date and document number, all sent as strings. It returns them as an array of DocumentoCTe, each
 * holding a file name and its XML content as text.
 */
namespace Repositorio.Services.WS.Unidocs.ConsultaDownloadCTe
{
    [System.Web.Services.WebServiceBindingAttribute(Name = "WsConsultaDownloadCTeSoap", Namespace = "http://www.edi-services.example/ediws")]
    public partial class WsConsultaDownloadCTe : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/ConsultarDownloadCTe", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public DocumentoCTe[] ConsultarDownloadCTe(string idSessao, string dataEmissao, string numeroDocumento)
        {
            object[] results = this.Invoke("ConsultarDownloadCTe", new object[] { idSessao, dataEmissao, numeroDocumento });
            // XmlSerializer builds the array from the repeated child elements; an empty list
            // element gives an empty array, and a missing one gives null.
            return ((DocumentoCTe[])(results[0]));
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public partial class DocumentoCTe
    {
        public string NomeArquivo { get; set; }

        public string ConteudoXml { get; set; }
    }
}
