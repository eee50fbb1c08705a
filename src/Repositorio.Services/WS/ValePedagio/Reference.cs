/*
 * SOAP proxy whose Transmitir method sends six integer keys by position through the inherited
 * Invoke and casts the reply to RetornoValePedagio, a status plus a full message filled by
 * XmlSerializer.
 */
namespace Services.WS.ValePedagio
{
    [System.Web.Services.WebServiceBindingAttribute(Name = "ValePedagioSoap", Namespace = "http://www.edi-services.example/ediws")]
    public partial class ValePedagio : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/Transmitir", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoValePedagio Transmitir(int grupo, int empresa, int filial, int unidade, int diferenciadorSequencia, int sequencia)
        {
            object[] results = this.Invoke("Transmitir", new object[] { grupo, empresa, filial, unidade, diferenciadorSequencia, sequencia });
            return ((RetornoValePedagio)(results[0]));
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public partial class RetornoValePedagio
    {
        /// <summary>
        /// A missing element leaves the default Sucesso, because it is the first member, with value
        /// 0.
        /// </summary>
        public SituacaoRetornoValePedagio SituacaoEnvio { get; set; }

        public string MensagemCompleta { get; set; }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public enum SituacaoRetornoValePedagio
    {
        /// <summary>
        /// Without XmlEnumAttribute, the wire values are the member names Sucesso and Erro; any
        /// other text in SituacaoEnvio makes XmlSerializer throw.
        /// </summary>
        Sucesso,

        Erro,
    }
}
