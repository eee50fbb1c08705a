/*
 * SOAP client with four operations: send a document batch, fetch the reception result of a batch,
 * query a document by access key, and download an NF-e by access key. It also holds their reply
 * types and AsyncCompletedEventArgs classes whose Result hands back the first entry of a results
 * array after checking for error or cancellation. The caller must set Url first. Each method
 * blocks on Invoke, and a SOAP fault or transport error is raised as an exception.
 */
namespace Repositorio.Services.WS.Drateviovirtual2
{
    [System.Web.Services.WebServiceBindingAttribute(Name = "DrateVioVirtual2Soap", Namespace = "http://www.edi-services.example/ediws")]
    public partial class DrateVioVirtual2 : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/EnviarLoteDocumentoEletronicoLote", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoDrateVioVirtual2 EnviarLoteDocumentoEletronicoLote(string chaveAcessoWebService, int grupo, int empresa, string uf, int tipoDocumento, long numeroLote)
        {
            // Invoke serializes the array in this order as wrapped elements, so the array must
            // follow the signature exactly: chaveAcessoWebService, grupo, empresa, uf,
            // tipoDocumento, numeroLote.
            object[] results = this.Invoke("EnviarLoteDocumentoEletronicoLote", new object[] { chaveAcessoWebService, grupo, empresa, uf, tipoDocumento, numeroLote });
            // The reply is the first entry of the results array. A reply of another type makes the
            // cast throw InvalidCastException.
            return ((RetornoDrateVioVirtual2)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/RetornoRecepcaoDocumentoEletronicoLote", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoDrateVioVirtual2 RetornoRecepcaoDocumentoEletronicoLote(string chaveAcessoWebService, int tipoDocumento, int grupo, int empresa, int filial, int unidade, long numeroRecibo)
        {
            // Here tipoDocumento comes before grupo, unlike in EnviarLoteDocumentoEletronicoLote,
            // so keep the array in this order when changing the signature.
            object[] results = this.Invoke("RetornoRecepcaoDocumentoEletronicoLote", new object[] { chaveAcessoWebService, tipoDocumento, grupo, empresa, filial, unidade, numeroRecibo });
            return ((RetornoDrateVioVirtual2)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/ConsultarDocumentoEletronico", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode ConsultarDocumentoEletronico(string chaveAcessoWebService, string chaveAcesso)
        {
            // Returns the raw XmlNode of the reply rather than a typed object, so the caller reads
            // the document data from the XML itself.
            object[] results = this.Invoke("ConsultarDocumentoEletronico", new object[] { chaveAcessoWebService, chaveAcesso });
            return ((System.Xml.XmlNode)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.edi-services.example/ediws/DownloadNFeDistribuicaoDFe", RequestNamespace = "http://www.edi-services.example/ediws", ResponseNamespace = "http://www.edi-services.example/ediws", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetornoDrateVioVirtual2Simples DownloadNFeDistribuicaoDFe(int grupo, int empresa, int filial, string chaveAcesso)
        {
            // Unlike the other three operations, this one sends no chaveAcessoWebService, only
            // grupo, empresa, filial and the NF-e access key.
            object[] results = this.Invoke("DownloadNFeDistribuicaoDFe", new object[] { grupo, empresa, filial, chaveAcesso });
            // The reply uses the simpler type, with a boolean CodigoRetorno and a text
            // DescricaoRetorno.
            return ((RetornoDrateVioVirtual2Simples)(results[0]));
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public partial class RetornoDrateVioVirtual2
    {
        public SituacaoProcessamento SituacaoProcessamento { get; set; }

        /// <summary>
        /// Text returned with the processing state of a batch send or a reception query.
        /// </summary>
        public string Mensagem { get; set; }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.edi-services.example/ediws")]
    public partial class RetornoDrateVioVirtual2Simples
    {
        /// <summary>
        /// A boolean, not a numeric code, despite its name. DescricaoRetorno holds the matching
        /// text.
        /// </summary>
        public bool CodigoRetorno { get; set; }

        public string DescricaoRetorno { get; set; }
    }

    public partial class ConsultarStatusServicoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        /// <summary>
        /// The raw results array of the finished call. Only its first entry is exposed.
        /// </summary>
        private object[] results;

        /// <summary>
        /// Internal, so only code in this assembly builds it. exception and cancelled go to
        /// AsyncCompletedEventArgs, which reports them through Error and Cancelled.
        /// </summary>
        internal ConsultarStatusServicoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                // Throws before results are read when the call failed (TargetInvocationException
                // wrapping Error) or was cancelled (InvalidOperationException), so results[0] is
                // read only after success.
                this.RaiseExceptionIfNecessary();
                // Typed as object, so the caller must cast to the actual reply type.
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class ConsultarStatusServicoVirtualContigenciaCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// Keeps the array reference as given, not a copy, so Result shows whatever the first entry
        /// holds at the moment it is read.
        /// </summary>
        internal ConsultarStatusServicoVirtualContigenciaCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                // Checked again on every read, since Result caches nothing.
                this.RaiseExceptionIfNecessary();
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class DownloadNFeDestinatarioSeqCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        internal DownloadNFeDestinatarioSeqCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                // As in every class here, reading Result on a failed or cancelled call throws
                // instead of returning a partial value.
                this.RaiseExceptionIfNecessary();
                // Object-typed like most of these classes. Only the four whose names match the
                // operations above give a typed Result.
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class DownloadNFeDistribuicaoDFeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        internal DownloadNFeDistribuicaoDFeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// Typed as the reply of DownloadNFeDistribuicaoDFe, so CodigoRetorno and DescricaoRetorno
        /// can be read without a cast.
        /// </summary>
        public RetornoDrateVioVirtual2Simples Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // The cast throws InvalidCastException if the first entry holds another type,
                // while a null entry passes through as null.
                return ((RetornoDrateVioVirtual2Simples)(this.results[0]));
            }
        }
    }

    public partial class DownloadNFeDestinatarioCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// userState goes to the base class, where a handler reads it back as UserState alongside
        /// Error and Cancelled.
        /// </summary>
        internal DownloadNFeDestinatarioCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                // A handler can test Error and Cancelled first to avoid this throw, and read
                // Result only when both show success.
                this.RaiseExceptionIfNecessary();
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class ConsultarNFeDestinatarioCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        internal ConsultarNFeDestinatarioCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// Read-only, so the value is fixed by the array handed to the constructor.
        /// </summary>
        public object Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // An empty array passes the error check and then fails here with
                // IndexOutOfRangeException.
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class EnviarLoteDocumentoEletronicoLoteCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        internal EnviarLoteDocumentoEletronicoLoteCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// Typed as RetornoDrateVioVirtual2, the same reply EnviarLoteDocumentoEletronicoLote
        /// returns, carrying SituacaoProcessamento and Mensagem.
        /// </summary>
        public RetornoDrateVioVirtual2 Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // A null first entry casts to null, so a handler should check for it before
                // reading SituacaoProcessamento.
                return ((RetornoDrateVioVirtual2)(this.results[0]));
            }
        }
    }

    public partial class RetornoRecepcaoDocumentoEletronicoLoteCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        internal RetornoRecepcaoDocumentoEletronicoLoteCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// Same reply type as the batch send, so both outcomes are read the same way.
        /// </summary>
        public RetornoDrateVioVirtual2 Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((RetornoDrateVioVirtual2)(this.results[0]));
            }
        }
    }

    public partial class ConsultarDocumentoEletronicoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        internal ConsultarDocumentoEletronicoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// Hands back the XmlNode from the results array, matching the return type of
        /// ConsultarDocumentoEletronico.
        /// </summary>
        public System.Xml.XmlNode Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // If the first entry is not an XmlNode, this cast throws InvalidCastException.
                return ((System.Xml.XmlNode)(this.results[0]));
            }
        }
    }

    public partial class ConsultarDocumentoEletronicoProtocoloCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        internal ConsultarDocumentoEletronicoProtocoloCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // Object-typed, so a handler casts to the reply type it expects, and a wrong cast
                // throws InvalidCastException.
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class SincronizarDocumentoEletronicoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// The argument order exception, cancelled, userState is passed on unchanged to
        /// AsyncCompletedEventArgs.
        /// </summary>
        internal SincronizarDocumentoEletronicoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // Index 0 only. Any further entries of the array, if present, stay unread.
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class SincronizarEventosCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        /// <summary>
        /// Private and assigned only in the constructor, so nothing outside this class can replace
        /// the array after creation.
        /// </summary>
        private object[] results;

        internal SincronizarEventosCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // When both Error is null and Cancelled is false, this returns the first entry as
                // received.
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class CancelamentoDocumentoEletronicoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// A null exception with cancelled false marks a successful call. Only then does Result
        /// return a value.
        /// </summary>
        internal CancelamentoDocumentoEletronicoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                // With cancelled true, this throws InvalidOperationException even when no
                // exception was recorded.
                this.RaiseExceptionIfNecessary();
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class EnviarDocumentoImpressaoAutomaticoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// The results array may be null only if Result is never read after a successful call.
        /// Otherwise reading results[0] throws NullReferenceException.
        /// </summary>
        internal EnviarDocumentoImpressaoAutomaticoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // Returns the first entry without conversion, so a value-type reply arrives boxed
                // and needs an unboxing cast.
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class InutilizarDocumentoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// Same constructor shape as the other completion classes: the results array plus the three
        /// values AsyncCompletedEventArgs keeps.
        /// </summary>
        internal InutilizarDocumentoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                // Throws the recorded error wrapped in TargetInvocationException, so its
                // InnerException is the original failure.
                this.RaiseExceptionIfNecessary();
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class InutilizarLoteCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// Internal like the others, so code outside this assembly can only receive instances, not
        /// build them.
        /// </summary>
        internal InutilizarLoteCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // Object-typed, so the caller needs to know the reply type to use the value.
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class InutilizarFaixaCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// Stores the array as is, and later changes to its first entry by whoever built it show up
        /// in Result.
        /// </summary>
        internal InutilizarFaixaCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                // The check runs on each access, so reading Result twice on a failed call throws
                // twice.
                this.RaiseExceptionIfNecessary();
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class ExportXmlDynamicCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// userState can be any object or null, and it is only handed back through UserState.
        /// </summary>
        internal ExportXmlDynamicCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // Returns the first entry unchanged, with no check that it is present beyond the
                // array index itself.
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class ExportXmlCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// The base constructor records the exception as Error, which is what the Result getter
        /// checks before returning.
        /// </summary>
        internal ExportXmlCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                // A handler that reads only Error and UserState never triggers this throw.
                this.RaiseExceptionIfNecessary();
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class ExportXmlCancelamentoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// The results array is kept for the life of this object. It is not copied or cleared.
        /// </summary>
        internal ExportXmlCancelamentoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // The object-typed Result leaves the caller to cast it, as with most classes here.
                return ((object)(this.results[0]));
            }
        }
    }

    public partial class EnviarEventoCCeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// The same three completion values go to the base class unchanged, and the array stays
        /// here.
        /// </summary>
        internal EnviarEventoCCeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public object Result
        {
            get
            {
                // Guarantees that the first entry is only handed out after a completed, successful
                // call.
                this.RaiseExceptionIfNecessary();
                // Cast to object only, so the caller casts it to the reply type it expects.
                return ((object)(this.results[0]));
            }
        }
    }
}
