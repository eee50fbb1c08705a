namespace Repositorio.Services.WS.PelvivioWebRPT
{
    using System.Web.Services;
    using System;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;


    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="PelvivioWebRPTSoap", Namespace="http://www.edi-services.example/ediws")]
    public partial class PelvivioWebRPT : System.Web.Services.Protocols.SoapHttpClientProtocol {

        /// <remarks/>
        public PelvivioWebRPT() {
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/GerarPDF", RequestNamespace="http://www.edi-services.example/ediws", ResponseNamespace="http://www.edi-services.example/ediws", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoPelvivioWebRPT GerarPDF(int tipoDocumento, int tipoDocumentoCCe, int grupo, int empresa, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] System.Nullable<int> filial, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] System.Nullable<int> unidade, string cnpjCpfCodigoEmissor, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] System.Nullable<int> diferenciadorNumero, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] System.Nullable<int> serie, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] System.Nullable<int> numero, string chaveAcesso, int emissaoEletronica, [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] System.Nullable<int> codigoUsuario, int tipoArquivo) {
            object[] results = this.Invoke("GerarPDF", new object[] {
                        tipoDocumento,
                        tipoDocumentoCCe,
                        grupo,
                        empresa,
                        filial,
                        unidade,
                        cnpjCpfCodigoEmissor,
                        diferenciadorNumero,
                        serie,
                        numero,
                        chaveAcesso,
                        emissaoEletronica,
                        codigoUsuario,
                        tipoArquivo});
            return ((RetornoPelvivioWebRPT)(results[0]));
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.edi-services.example/ediws")]
    public partial class RetornoPelvivioWebRPT {

        /// <remarks/>
        public Situacaoprocessamento Situacao { get; set; }

        /// <remarks/>
        public string Mensagem { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] Arquivo { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GerarPDFCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        internal GerarPDFCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <remarks/>
        public RetornoPelvivioWebRPT Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((RetornoPelvivioWebRPT)(this.results[0]));
            }
        }
    }
}
