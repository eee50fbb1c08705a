/*
 * Client proxy for a SOAP service: each method of PEF passes its arguments, in declaration order,
 * to the inherited Invoke of SoapHttpClientProtocol, which posts a wrapped document/literal
 * request to the instance's Url and returns the deserialized response parts. The first part is
 * cast to RetornoPEF or RetornoWSRoterizacao, which XmlSerializer fills from response elements of
 * the same names.
 */
namespace Repositorio.Services.WS.PEF
{
    [System.Web.Services.WebServiceBindingAttribute(Name = "PEFSoap", Namespace = "http://www.edi-services.example/ediws")]
    public partial class PEF : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// Invoke finds this attribute through the C# method name, and in Wrapped style the request
        /// element takes that name too, so the method name, the Invoke string and the action must
        /// change together.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/CancelarContratoFrete", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoPEF CancelarContratoFrete(int grupo, int empresa, long sequencia, string justificativa)
        {
            // The values are written as the operation's child elements by position, so this array
            // must follow the parameter list.
            object[] results = this.Invoke("CancelarContratoFrete", new object[] { grupo, empresa, sequencia, justificativa });
            // results[0] holds the CancelarContratoFreteResult element; a SOAP fault arrives as a
            // SoapException from Invoke rather than as a return value.
            return ((RetornoPEF)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/ConsultarRNTRC", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoWSRoterizacao ConsultarRNTRC(int grupo, int empresa, int filial, int unidade, string cnpjCpfCodigo, int administradora)
        {
            object[] results = this.Invoke("ConsultarRNTRC", new object[] { grupo, empresa, filial, unidade, cnpjCpfCodigo, administradora });
            return ((RetornoWSRoterizacao)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/BuscarValorValePedagio", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoPEF BuscarValorValePedagio(int grupo, int empresa, int filial, int unidade, int categoriaVeiculo, int trajeto, int tipoConsulta, string idaVolta, int administradora)
        {
            object[] results = this.Invoke("BuscarValorValePedagio", new object[] { grupo, empresa, filial, unidade, categoriaVeiculo, trajeto, tipoConsulta, idaVolta, administradora });
            return ((RetornoPEF)(results[0]));
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public partial class RetornoPEF
    {
        public SituacaoEnvio SituacaoEnvio { get; set; }

        public string CodigoMensagemAdministradora { get; set; }

        public string MensagemCompleta { get; set; }

        /// <summary>
        /// A response without this element leaves 0, so a zero value cannot tell an absent amount
        /// from a returned zero.
        /// </summary>
        public double PedagioValor { get; set; }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public partial class RetornoWSRoterizacao
    {
        public bool Erro { get; set; }

        public string MensagemCompleta { get; set; }

        /// <summary>
        /// Nullable so that a missing element stays null rather than reading as false.
        /// </summary>
        public System.Nullable<bool> AnttRntrcEquiparadoTac { get; set; }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public enum SituacaoEnvio
    {
        /// <summary>
        /// The wire text "0" maps to Item0, and "1" and "2" map likewise; any other text makes
        /// XmlSerializer throw.
        /// </summary>
        [System.Xml.Serialization.XmlEnumAttribute("0")]
        Item0,

        [System.Xml.Serialization.XmlEnumAttribute("1")]
        Item1,

        [System.Xml.Serialization.XmlEnumAttribute("2")]
        Item2,
    }
}
