/*
 * Declares one settings class per service. Each class passes its enuCodigoServico value, together
 * with the event log names and a context, to the ParametroBase constructor. Properties carry
 * per-service options whose defaults come from initializers. A value that is never assigned keeps
 * its initializer, or the type default of false, 0 or null when there is none.
 */
using Repositorio.DAL.Contexto;
using Repositorio.Services.Maintenance.Enums;

namespace Repositorio.Services.Maintenance
{
    /// <summary>Parâmetros do serviço de limpeza (CleanService).</summary>
    public class CleanService : ParametroBase
    {
        /// <summary>
        /// Adds no settings of its own, only the service code and the base arguments.
        /// </summary>
        public CleanService(string pEventoWindowsLog, string pEventoWindowsFonte, Contexto pContexto)
            : base(enuCodigoServico.CleanService, pEventoWindowsLog, pEventoWindowsFonte, pContexto)
        {
        }
    }

    /// <summary>Parâmetros da troca de numeração provisória por definitiva.</summary>
    public class PelvivioProcessarNumeracao : ParametroBase
    {
        /// <summary>
        /// Starts as an empty string rather than null, so string operations on it work before it is
        /// assigned.
        /// </summary>
        public string EDIWS_RaizUrl { get; set; } = "";
        public int DiaAnteriorProcessarDocumento { get; set; } = 1;
        /// <summary>
        /// Read in the unit chosen by TipoIntervaloProcessamento. With both defaults at 1 this
        /// means 1 minute, while TipoIntervaloProcessamento 2 with TempoPadraoProcessamento 30
        /// means 30 seconds.
        /// </summary>
        public int TempoPadraoProcessamento { get; set; } = 1;
        /// <summary>1 = minutos, senão segundos.</summary>
        public int TipoIntervaloProcessamento { get; set; } = 1;
        /// <summary>
        /// Each processar flag has a TipoInclusao value for the same document kind below. Both
        /// start at false and 0.
        /// </summary>
        public bool processarConhecimento { get; set; }
        public bool processarNotaFiscalServico { get; set; }
        public bool processarManifesto { get; set; }
        public bool processarNotaFiscalSaida { get; set; }
        public int TipoInclusaoConhecimento { get; set; }
        public int TipoInclusaoNotaFiscalServico { get; set; }
        public int TipoInclusaoManifesto { get; set; }
        public int TipoInclusaoNotaFiscalSaida { get; set; }

        /// <summary>
        /// Binds these settings to the PelvivioProcessarNumeracao service code.
        /// </summary>
        public PelvivioProcessarNumeracao(string pEventoWindowsLog, string pEventoWindowsFonte, Contexto pContexto)
            : base(enuCodigoServico.PelvivioProcessarNumeracao, pEventoWindowsLog, pEventoWindowsFonte, pContexto)
        {
        }
    }

    /// <summary>Parâmetros da cópia de XML/PDF de distribuição, SAC e sincronização do armazenamento.</summary>
    public class Pelvivio_XMLDISTRIBUICAOService : ParametroBase
    {
        public string EDIWS_RaizUrl { get; set; } = "";
        public int TempoPadraoProcessamento { get; set; } = 1;
        public bool XMLDistribuicao_Salvar { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until set, unlike EDIWS_RaizUrl.
        /// </summary>
        public string XMLDistribuicao_Caminho { get; set; }
        public bool XMLDistribuicao_PastaPorEmitente { get; set; }
        public bool XMLDistribuicao_PastaPorDocumento { get; set; }
        public bool XMLDistribuicao_PastaPorCliente { get; set; }
        /// <summary>1 = remetente, 2 = destinatário, senão o tomador.</summary>
        public int XMLDistribuicao_PastaPorCliente_CTe { get; set; }
        /// <summary>
        /// Every bool here starts at false when not assigned.
        /// </summary>
        public bool ExcluirItemFilaAposProcessado { get; set; }
        public bool FTP_Enviar { get; set; }
        public string FTP_Endereco { get; set; }
        public string FTP_Usuario { get; set; }
        public string FTP_Senha { get; set; }
        /// <summary>
        /// Defaults to 1, the only FTP setting with a non-zero or non-null default.
        /// </summary>
        public int FTP_XMLPORARQUIVOCOMPACTADO { get; set; } = 1;
        public bool FTP_ManterZIPPastaTemporaria { get; set; }
        /// <summary>
        /// Has no initializer, so it starts at 0, unlike the other timing settings here, which
        /// start at 1.
        /// </summary>
        public int TempoCompactacaoArquivo { get; set; }
        /// <summary>
        /// The PDF settings mirror the XMLDistribuicao folder switches one for one, each with its
        /// own CTe client choice.
        /// </summary>
        public bool PDF_Salvar { get; set; }
        public string PDF_Caminho { get; set; }
        public bool PDF_PastaPorEmitente { get; set; }
        public bool PDF_PastaPorDocumento { get; set; }
        public bool PDF_PastaPorCliente { get; set; }
        public int PDF_PastaPorCliente_CTe { get; set; }
        public string DrateVioCaminhoSistema { get; set; }
        public string PelvivioWebRPT_Url { get; set; }
        /// <summary>
        /// The SAC download queue and the storage synchronization each have an on/off switch plus
        /// an interval, and both intervals default to 1.
        /// </summary>
        public bool processarSACFilaDownload { get; set; }
        public int TempoPadraoSACFilaDownload { get; set; } = 1;
        /// <summary>
        /// Starts at 1, the smallest limit that still allows one PDF thread.
        /// </summary>
        public int QuantidadeLimiteThreadPDF { get; set; } = 1;
        public bool processarSincronizacaoArmazenamento { get; set; }
        public int TempoPadraoSincronizacaoArmazenamento { get; set; } = 1;

        /// <summary>
        /// Binds these settings to the Pelvivio_XMLDISTRIBUICAOService service code.
        /// </summary>
        public Pelvivio_XMLDISTRIBUICAOService(string pEventoWindowsLog, string pEventoWindowsFonte, Contexto pContexto)
            : base(enuCodigoServico.Pelvivio_XMLDISTRIBUICAOService, pEventoWindowsLog, pEventoWindowsFonte, pContexto)
        {
        }
    }

    /// <summary>Parâmetros da importação de documentos eletrônicos (IDEE).</summary>
    public class IDEEService : ParametroBase
    {
        public string EDIWS_RaizUrl { get; set; } = "";
        public int DiaAnteriorGerarDocumento { get; set; } = 1;
        /// <summary>
        /// Defaults to 100000, the only setting in this class with a default other than 1 or an
        /// empty string.
        /// </summary>
        public int TimeOutClientWebService { get; set; } = 100000;
        public bool IntegracaoWS_BuscarDocumentoDiaAnterior { get; set; }
        /// <summary>
        /// Endpoint URLs come in production and homologation pairs. For VBLOG,
        /// AmbienteIntegracaoVBLOG names which environment applies.
        /// </summary>
        public string UrlProducaoWSUnidocsAutenticacao { get; set; }
        public string UrlHomologWSUnidocsAutenticacao { get; set; }
        public string UrlProducaoWSUnidocsConsultaDownloadCTe { get; set; }
        public string UrlHomologWSUnidocsConsultaDownloadCTe { get; set; }
        /// <summary>
        /// All three integration switches start at false.
        /// </summary>
        public bool HabilitarIntegracaoVBLOG { get; set; }
        public bool HabilitarIntegracaoMedicinaSegurancaSenior { get; set; }
        public bool HabilitarIntegracaoCYVELOR { get; set; }
        /// <summary>"producao" ou homologação.</summary>
        public string AmbienteIntegracaoVBLOG { get; set; }
        public string UrlProducaoWSCTeCanceladoVBLOG { get; set; }
        public string UrlHomologWSCTeCanceladoVBLOG { get; set; }
        public string UrlProducaoWSCTeSubcontratacaoVBLOG { get; set; }
        public string UrlHomologWSCTeSubcontratacaoVBLOG { get; set; }
        public string UrlProducaoWSNFeVBLOG { get; set; }
        public string UrlHomologWSNFeVBLOG { get; set; }
        public string UrlProducaoWSUploadCTeVBLOG { get; set; }
        public string UrlHomologWSUploadCTeVBLOG { get; set; }
        public string AutenticacaoUsuarioVBLOG { get; set; }
        public string AutenticacaoTokenVBLOG { get; set; }
        /// <summary>
        /// The last imported NSU values are strings with no default, so they are null until set.
        /// Cancelled CT-e imports keep their own NSU separately.
        /// </summary>
        public string UltimaNSUImportadaVBLOG { get; set; }
        public string UltimaNSUImportadaVBLOG_CTeCancelado { get; set; }
        public int DiaAnteriorToleranciaUploadCTe { get; set; } = 1;

        /// <summary>
        /// Binds these settings to the IDEEService service code.
        /// </summary>
        public IDEEService(string pEventoWindowsLog, string pEventoWindowsFonte, Contexto pContexto)
            : base(enuCodigoServico.IDEEService, pEventoWindowsLog, pEventoWindowsFonte, pContexto)
        {
        }
    }

    /// <summary>Parâmetros do processamento de documentos eletrônicos (DocumentoEletronico).</summary>
    public class Pelvivio_E : ParametroBase
    {
        public string EDIWS_RaizUrl { get; set; } = "";
        public int DiaAnteriorProcessarDocumento { get; set; } = 1;
        /// <summary>
        /// Five averbação switches, one per document kind, all false until set, sharing the
        /// TempoPadraoAverbacao interval.
        /// </summary>
        public bool processarAverbacaoCTe { get; set; }
        public bool processarAverbacaoNFS { get; set; }
        public bool processarAverbacaoMDFe { get; set; }
        public bool processarAverbacaoColeta { get; set; }
        public bool processarAverbacaoRecibo { get; set; }
        public int TempoPadraoAverbacao { get; set; } = 1;
        public bool DownloadXMLChaveAcesso { get; set; }
        public int TempoPadraoDownloadXML { get; set; } = 1;
        /// <summary>
        /// The lot, vale-pedágio and cancellation switches start at false and share
        /// TempoPadraoProcessamento below.
        /// </summary>
        public bool processarLote { get; set; }
        public bool processarRetornoEnvioLote { get; set; }
        public bool SincronizarLoteDocumento { get; set; }
        public bool processarValePedagio { get; set; }
        public bool processarCancelamentoPEF { get; set; }
        public bool processarCancelamentoGerenciamentoRisco { get; set; }
        /// <summary>
        /// Uses the same unit rule as PelvivioProcessarNumeracao, so the defaults give 1 minute.
        /// </summary>
        public int TempoPadraoProcessamento { get; set; } = 1;
        /// <summary>1 = minutos, senão segundos.</summary>
        public int TipoIntervaloProcessamento { get; set; } = 1;

        /// <summary>
        /// Binds these settings to the Pelvivio_E service code.
        /// </summary>
        public Pelvivio_E(string pEventoWindowsLog, string pEventoWindowsFonte, Contexto pContexto)
            : base(enuCodigoServico.Pelvivio_E, pEventoWindowsLog, pEventoWindowsFonte, pContexto)
        {
        }
    }

    /// <summary>Parâmetros da geração automática de documentos (GerarDocumentoAutomatico).</summary>
    public class Pelvivio_Doc : ParametroBase
    {
        public string EDIWS_RaizUrl { get; set; } = "";
        public int DiaAnteriorGerarDocumento { get; set; } = 1;
        /// <summary>
        /// Most Habilitar switches have a TempoPadraoProcessamento interval defaulting to 1.
        /// HabilitarNFWMS has no interval named for it, and TempoPadraoProcessamentoWms has no
        /// switch.
        /// </summary>
        public bool HabilitarFilaNotaFiscalEntrada { get; set; }
        public int TempoPadraoProcessamentoFilaNFEntrada { get; set; } = 1;
        public int TempoPadraoProcessamentoWms { get; set; } = 1;
        public bool HabilitarGerarManifestoColeta { get; set; }
        public int TempoPadraoProcessamentoManifestoColeta { get; set; } = 1;
        public bool HabilitarNotaFiscalEntrada { get; set; }
        public int TempoPadraoProcessamentoNFEntrada { get; set; } = 1;
        public bool HabilitarNFWMS { get; set; }

        /// <summary>
        /// Binds these settings to the Pelvivio_Doc service code.
        /// </summary>
        public Pelvivio_Doc(string pEventoWindowsLog, string pEventoWindowsFonte, Contexto pContexto)
            : base(enuCodigoServico.Pelvivio_Doc, pEventoWindowsLog, pEventoWindowsFonte, pContexto)
        {
        }
    }

    /// <summary>Parâmetros da importação de notas fiscais simples (CTF).</summary>
    public class PelvivioImportaNotaFiscalSimples : ParametroBase
    {
        /// <summary>
        /// Takes no Contexto and hands null to the base constructor, unlike every other settings
        /// class here.
        /// </summary>
        public PelvivioImportaNotaFiscalSimples(string pEventoWindowsLog, string pEventoWindowsFonte)
            : base(enuCodigoServico.PelvivioImportaNotaFiscalSImples, pEventoWindowsLog, pEventoWindowsFonte, null)
        {
        }
    }
}
