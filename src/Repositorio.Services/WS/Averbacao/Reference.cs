/*
 * SOAP client for the AverbarDocumento operation and its reply type. Averbacao.AverbarDocumento
 * sets Url before each call.
 */
namespace Repositorio.Services.WS.Averbacao
{
    [System.Web.Services.WebServiceBindingAttribute(Name = "AverbacaoSoap", Namespace = "http://www.edi-services.example/ediws")]
    public partial class Averbacao : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/AverbarDocumento", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoAverbacao AverbarDocumento(string chaveAcessoWebService, int grupo, int empresa, long sequencia)
        {
            // Invoke sends the values as wrapped literal elements in the order of the array, which
            // must match the declared parameters. A SOAP fault comes back as an exception.
            object[] results = this.Invoke("AverbarDocumento", new object[] { chaveAcessoWebService, grupo, empresa, sequencia });
            // The reply is the first entry of the results array.
            return ((RetornoAverbacao)(results[0]));
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public partial class RetornoAverbacao
    {
        /// <summary>
        /// Read by Averbacao.AverbarDocumento to choose Warning over Info and to ask for a log
        /// entry, with Mensagem appended to its header.
        /// </summary>
        public bool Erro { get; set; }

        public string Mensagem { get; set; }
    }
}
