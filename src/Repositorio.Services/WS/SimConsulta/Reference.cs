/*
 * SOAP proxy for one query: ConsultaSimNFeCompleta passes group, company, branch, an access key
 * and a force flag by position to the inherited Invoke, and casts the first response part to
 * RetornoWSSimConsulta, whose erro and mensagem properties XmlSerializer fills.
 */
namespace Services.WS.SimConsulta
{
    [System.Web.Services.WebServiceBindingAttribute(Name = "SimConsultaSoap", Namespace = "http://www.edi-services.example/ediws")]
    public partial class SimConsulta : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/ConsultaSimNFeCompleta", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoWSSimConsulta ConsultaSimNFeCompleta(int grupo, int empresa, int filial, string chaveAcesso, bool forcarConsulta)
        {
            object[] results = this.Invoke("ConsultaSimNFeCompleta", new object[] { grupo, empresa, filial, chaveAcesso, forcarConsulta });
            return ((RetornoWSSimConsulta)(results[0]));
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public partial class RetornoWSSimConsulta
    {
        /// <summary>
        /// The lower-case names are matched exactly against the response elements; a missing erro
        /// element reads as false, the same as a reply without error.
        /// </summary>
        public bool erro { get; set; }

        public string mensagem { get; set; }
    }
}
