/*
 * Runs a polling service that swaps provisional document numbers for definitive ones. It handles
 * four document kinds: conhecimento, nota fiscal de serviço, manifesto and nota fiscal de saída.
 * Each call of ExecutarProcedimento loads or refreshes ParametroSistema and then starts one loop
 * thread for each enabled kind that is not already tracked. Each loop polls for pending documents,
 * groups them by grupo/empresa/filial/unidade, and starts one worker per group that has no live
 * worker. Workers run stored functions through a Transacao to validate print data and swap
 * numbers, committing or rolling back per document and logging through LogIncluir. All threads
 * share ParametroSistema, cUrlWebService and bNonStop, and five ControleEmissao lists keep each
 * loop or group from having two threads at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Services;
using Repositorio.Entidades;
using Repositorio.Entidades.Repositorios;
using Repositorio.DAL;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios;
using Repositorio.DAL.Funcoes;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using System.Configuration;
using Repositorio.Services.WS.PEF;
using Repositorio.Util;
using System.Globalization;

namespace Repositorio.Services.PelvivioProcessarNumeracao
{
    public partial class ProcessarNumeracao
    {
        /// <summary>
        /// Event log name and source passed to every LogIncluir and to EventoWindows.GravarEvento,
        /// so every thread of the service writes under the same log and source.
        /// </summary>
        private static string EventoWindowsLog = "PelvivioProcessarNumeracao";
        private static string EventoWindowsFonte = "ServicoProcessarNumeracaoDocumento";

        /// <summary>
        /// Kind-level loop threads started by ExecutarProcedimento, keyed by processo and controle
        /// both set to the kind code ("CTE", "NFS", "MANIFESTO", "NOTAFISCALSAIDA"). An entry in
        /// this list stops that loop from being started again until RemoveThreadLista prunes it.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThread = new List<ControleEmissao>();
        /// <summary>
        /// Group workers of the conhecimento loop, keyed by controle
        /// "grupo.empresa.filial.unidade"; only the conhecimento loop thread adds to or prunes this
        /// list, and at most one live worker per key is kept.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThreadConhecimento = new List<ControleEmissao>();
        /// <summary>
        /// Group workers of the nota fiscal de serviço loop, keyed the same way but with processo
        /// "NOTAFISCALSERVICO"; only that loop thread reads or changes it.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThreadNotaFiscalServico = new List<ControleEmissao>();
        /// <summary>
        /// Group workers of the manifesto loop, keyed by the four-part unit key with processo
        /// "MANIFESTO"; only that loop thread reads or changes it.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThreadManifesto = new List<ControleEmissao>();
        /// <summary>
        /// Group workers of the nota fiscal de saída loop, keyed by the four-part unit key with
        /// processo "NOTAFISCALSAIDA"; only that loop thread reads or changes it.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThreadNotaFiscalSaida = new List<ControleEmissao>();

        /// <summary>
        /// Root for the web-service URLs, copied from ParametroSistema.EDIWS_RaizUrl on every
        /// ExecutarProcedimento call and given a trailing "/" so relative service paths can be
        /// appended directly in EmitirAverbacaoManifesto and verificaPefTacEquiparado.
        /// </summary>
        private string cUrlWebService;

        /// <summary>
        /// Run flag read by every loop and every RemoveThreadLista method. While it is true the
        /// loops keep polling; once it is false each loop ends its current pass, skips the sleep,
        /// and waits for its live workers before its thread ends.
        /// </summary>
        public bool bNonStop = true;

        /// <summary>
        /// Service parameters shared by all threads. The first ExecutarProcedimento call creates
        /// the object; later calls reload it in place, so loop threads see new values the next time
        /// they read a property.
        /// </summary>
        public Maintenance.PelvivioProcessarNumeracao ParametroSistema;
        /// <summary>
        /// Time of the last parameter load, compared against TempoPadraoParametrosRecarregar
        /// minutes to decide when to reload.
        /// </summary>
        private DateTime dtHoraCarregamentoParametro;
        
        /// <summary>
        /// Performs one tick of housekeeping. It loads or refreshes parameters, records the
        /// last-execution heartbeat and normalises the web-service root. It then prunes dead loop
        /// threads and starts each enabled loop whose key is missing from ControleExecucaoThread.
        /// The loops run on their own threads, so this method does not wait for any document
        /// processing.
        /// </summary>
        public void ExecutarProcedimento()
        {
            // Declared outside the inner try so the inner catch can log parameter failures through
            // it after it has been created.
            LogIncluir plog = null;
            try
            {
                // One transaction per tick, used only for reading and reloading parameters and for
                // the heartbeat; each loop thread opens its own transactions.
                using (var transacao = new Transacao())
                {
                    try
                    {
                        // The log is created and attached to the transaction first, so failures
                        // while loading parameters can be logged through it.
                        plog = new LogIncluir(enuCodigoServico.PelvivioProcessarNumeracao, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                        transacao.SetProcedureLog(plog.GravaLog);

                        // On the first call the parameters are read from the database; later calls
                        // reload them only once the configured interval has passed.
                        if (ParametroSistema == null)
                        {
                            ParametroSistema = new Maintenance.PelvivioProcessarNumeracao(EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                            dtHoraCarregamentoParametro = DateTime.Now;
                        }
                        else
                        {
                            // Example: with TempoPadraoParametrosRecarregar = 10 and the last load
                            // at 08:00, a call at 08:09 keeps the current values, and a call at
                            // 08:10 reloads them and resets the timestamp to 08:10.
                            if ((DateTime.Now - this.dtHoraCarregamentoParametro) >= new TimeSpan(0, ParametroSistema.TempoPadraoParametrosRecarregar, 0))
                            {
                                ParametroSistema.CarregarParametros(transacao.getContext());
                                dtHoraCarregamentoParametro = DateTime.Now;
                            }
                        }

                        // Marks the service identified by ParametroSistema.CodigoServico as
                        // executed now, passing null for the second argument; this runs on every
                        // tick whether or not the parameters were reloaded.
                        new fnc_gerenciamentoservico_atualizarultimaexecucaoFuncao(transacao.getContext()).Executar(ParametroSistema.CodigoServico, null);

                        cUrlWebService = ParametroSistema.EDIWS_RaizUrl;
                        // Appends "/" only when the last character is something else. A root
                        // ending in "app" becomes "app/", and a root already ending in "/" is left
                        // unchanged.
                        if (cUrlWebService.Substring(cUrlWebService.Length - 1, 1) != "/")
                        {
                            cUrlWebService += "/";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Parameter errors are logged and not rethrown, so the thread checks below
                        // still run with whatever ParametroSistema currently holds.
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimento_ErroCarregarParametros", ex, true, EventoWindowsLog, EventoWindowsFonte);
                    }

                    //Verifica Threads Executados e libera tudo que não estane em execução
                    this.RemoveThreadLista(plog);

                    // A kind loop is started only when its flag is set and no entry with key "CTE"
                    // remains. RemoveThreadLista has just dropped finished threads, so a loop that
                    // ended, for instance after its flag was cleared, is started again on the
                    // first tick where the flag is set.
                    if (ParametroSistema.processarConhecimento)
                    {
                        // Both processo and controle must match; kind-level entries always carry
                        // the same code in both fields.
                        var OThreadCreate = ControleExecucaoThread.Where(x => x.processo == "CTE" && x.controle == "CTE").FirstOrDefault();
                        if (OThreadCreate == null)
                        {
                            // The entry records the kind code and the start time; the thread runs
                            // the conhecimento polling loop until bNonStop or the flag stops it.
                            var oControleEmissao = new ControleEmissao()
                            {
                                processo = "CTE",
                                controle = "CTE",
                                dtexecucao = DateTime.Now,
                                thrd = new Thread(() => ExecutarProcedimentoConhecimento())
                            };
                            // The thread is started before its entry is added; the entry's
                            // presence is what blocks a second start on the next tick.
                            oControleEmissao.thrd.Start();
                            this.ControleExecucaoThread.Add(oControleEmissao);
                            // Debug log of the start, tagged ADICIONADO; the matching removal is
                            // logged as REMOVIDO by RemoveThreadLista.
                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", oControleEmissao.processo, oControleEmissao.controle, tipo: "ADICIONADO");
                        }
                    }

                    // Same rule for the nota fiscal de serviço loop under key "NFS". Its group
                    // workers use the separate processo code "NOTAFISCALSERVICO" in their own
                    // list.
                    if (ParametroSistema.processarNotaFiscalServico)
                    {
                        var OThreadCreate = ControleExecucaoThread.Where(x => x.processo == "NFS" && x.controle == "NFS").FirstOrDefault();
                        if (OThreadCreate == null)
                        {
                            var oControleEmissao = new ControleEmissao()
                            {
                                processo = "NFS",
                                controle = "NFS",
                                dtexecucao = DateTime.Now,
                                thrd = new Thread(() => ExecutarProcedimentoNotaFiscalServico())
                            };
                            // Started before being registered, as for the other kinds.
                            oControleEmissao.thrd.Start();
                            this.ControleExecucaoThread.Add(oControleEmissao);
                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", oControleEmissao.processo, oControleEmissao.controle, tipo: "ADICIONADO");
                        }
                    }

                    // Same rule for the manifesto loop under key "MANIFESTO".
                    if (ParametroSistema.processarManifesto)
                    {
                        var OThreadCreate = ControleExecucaoThread.Where(x => x.processo == "MANIFESTO" && x.controle == "MANIFESTO").FirstOrDefault();
                        if (OThreadCreate == null)
                        {
                            var oControleEmissao = new ControleEmissao()
                            {
                                processo = "MANIFESTO",
                                controle = "MANIFESTO",
                                dtexecucao = DateTime.Now,
                                thrd = new Thread(() => ExecutarProcedimentoManifesto())
                            };
                            // Started before being registered, as for the other kinds.
                            oControleEmissao.thrd.Start();
                            this.ControleExecucaoThread.Add(oControleEmissao);
                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", oControleEmissao.processo, oControleEmissao.controle, tipo: "ADICIONADO");
                        }
                    }

                    // Same rule for the nota fiscal de saída loop under key "NOTAFISCALSAIDA".
                    if (ParametroSistema.processarNotaFiscalSaida)
                    {
                        var OThreadCreate = ControleExecucaoThread.Where(x => x.processo == "NOTAFISCALSAIDA" && x.controle == "NOTAFISCALSAIDA").FirstOrDefault();
                        if (OThreadCreate == null)
                        {
                            var oControleEmissao = new ControleEmissao()
                            {
                                processo = "NOTAFISCALSAIDA",
                                controle = "NOTAFISCALSAIDA",
                                dtexecucao = DateTime.Now,
                                thrd = new Thread(() => ExecutarProcedimentoNotaFiscalSaida())
                            };
                            // Started before being registered, as for the other kinds.
                            oControleEmissao.thrd.Start();
                            this.ControleExecucaoThread.Add(oControleEmissao);
                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", oControleEmissao.processo, oControleEmissao.controle, tipo: "ADICIONADO");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the inner try, including creating the Transacao, go straight to
                // the Windows event log, because the log object may not exist at that point.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Gathers the numbering and print settings for one document. It reads the unit parameters
        /// for the document type, picks the series, asks fnc_busca_dados_imprimir for the printable
        /// range, and narrows that range to the single document number. Problems are reported
        /// through Mensagem, not exceptions: every caller treats a non-empty Mensagem as failure
        /// and stops before reading the other fields.
        /// </summary>
        private ConfiguracaoImpressao BuscarConfiguracaoImpressao(Transacao pTransacao, int ptipodocumento, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int? pSerie, int pNumero, string pCnpjCpfCodigo, string pDtEmissao, int pCodigoUsuario)
        {
            // Each field starts at zero, empty or null, so a result returned early still has
            // defined values; only Mensagem matters in that case.
            ConfiguracaoImpressao Configuracao = new ConfiguracaoImpressao()
            {
                DiferenciadorNumeroaserUtilizado = 0
                , SerieaserUtilizada = 0
                , CnpjCpfCodigoaserUtilizado = ""
                , NumeroInicialASerImpresso = 0
                , NumerofinalaSerImpresso = 0
                , NumeroControleFormulario = 0
                , NumeroInicial = 0
                , FiltrarPorSituacao = null
                , EmissaoEletronica = 0
                , QuantidadeDocumentosLote = 0
                , Contingencia = 0
                , ModalidadeContingencia = 0
            };

            // Both helpers use the caller's transaction context, so the reads see uncommitted work
            // already done in that transaction.
            var orepo_param = new Repositorio.DAL.Repositorios.unidade_parametroRepositorio(pTransacao.getContext());
            var fn_busca_dados = new fnc_busca_dados_imprimirFuncao(pTransacao.getContext());
            try
            {
                // Unit parameters are keyed by grupo, empresa, filial, unidade and document type.
                // Without them nothing else can be determined, so the method returns here with a
                // message.
                var orepo_param_unidade = orepo_param.Find(pGrupo, pEmpresa, pFilial, pUnidade, ptipodocumento);
                if (orepo_param_unidade == null)
                {
                    Configuracao.Mensagem = "Tipo de Documento conhecimento não possui parâmetros da unidade.";
                    return Configuracao;
                }
                Configuracao.EmissaoEletronica = orepo_param_unidade.emitirdocumentoeletronico;
                Configuracao.Contingencia = orepo_param_unidade.contingenciadocumentoeletronico;
                // A null modalidadecontingencia defaults to 2.
                Configuracao.ModalidadeContingencia = orepo_param_unidade.modalidadecontingencia != null ? orepo_param_unidade.modalidadecontingencia.Value : 2;

                // The batch size follows the contingency state. A Contingencia of 1 selects the
                // contingency batch size and any other value the normal one; a null setting gives
                // 1 in both cases.
                if (Configuracao.Contingencia == 1)
                {
                    Configuracao.QuantidadeDocumentosLote = orepo_param_unidade.quantidadedocumentosloteemissaocontingencia != null ? orepo_param_unidade.quantidadedocumentosloteemissaocontingencia.Value : 1;
                }
                else
                {
                    Configuracao.QuantidadeDocumentosLote = orepo_param_unidade.quantidadedocumentosloteemissaonormal != null ? orepo_param_unidade.quantidadedocumentosloteemissaonormal.Value : 1;
                }

                // When utilizarseriedistinta is 1, the unit's seriepadrao replaces the document's
                // series for every later call. Otherwise the caller's series, which may be null,
                // is kept.
                if (orepo_param_unidade.utilizarseriedistinta == 1)
                {
                    Configuracao.SerieaserUtilizada = orepo_param_unidade.seriepadrao;
                }
                else
                {
                    Configuracao.SerieaserUtilizada = pSerie;
                }

                // The stored function receives every argument as SQL literal text. Numbers go
                // through ToString and a null series becomes "NULL". Strings are wrapped in single
                // quotes with inner quotes doubled, so a code A'B is sent as 'A''B'. The fixed 'I'
                // and NULL arguments are passed as written.
                var oDadosImprimir = fn_busca_dados.ExecuteProc("fnc_busca_dados_imprimir",
                    ptipodocumento.ToString(), pGrupo.ToString(), pEmpresa.ToString(), pFilial.ToString(),
                    pUnidade.ToString(), pDiferenciadorNumero.ToString(), (Configuracao.SerieaserUtilizada == null ? "NULL" : Configuracao.SerieaserUtilizada.ToString()),
                    pNumero.ToString(),
                    String.IsNullOrEmpty(pCnpjCpfCodigo) ? "NULL" : ("'" + pCnpjCpfCodigo.Replace("'", "''") + "'"),
                    String.IsNullOrEmpty(pDtEmissao) ? "NULL" : ("'" + pDtEmissao.Replace("'", "''") + "'"),
                    "'I'","NULL",
                    pCodigoUsuario.ToString()).FirstOrDefault();

                // A non-empty mensagem from the function means the document cannot be printed; the
                // text is handed to the caller unchanged.
                if (!String.IsNullOrEmpty(oDadosImprimir.mensagem))
                {
                    Configuracao.Mensagem = oDadosImprimir.mensagem;
                    return Configuracao;
                }

                // The diferenciador and CNPJ/CPF code used later come from the function's result,
                // not from the caller's arguments, so they can differ from the document's own
                // values.
                Configuracao.DiferenciadorNumeroaserUtilizado = oDadosImprimir.diferenciadornumeropadrao_unidade_parametro;
                Configuracao.CnpjCpfCodigoaserUtilizado = oDadosImprimir.cnpjcpfcodigoempresafilial;
                // The range bounds default to 0 when the function returns null for them. Since
                // pNumero is then outside 0..0 for any positive number, the document is refused
                // below.
                Configuracao.NumeroInicialASerImpresso = oDadosImprimir.numeroInicialaserimpresso_tela != null ? oDadosImprimir.numeroInicialaserimpresso_tela.Value : 0;
                Configuracao.NumerofinalaSerImpresso = oDadosImprimir.numerofinalaserimpresso_tela != null ? oDadosImprimir.numerofinalaserimpresso_tela.Value : 0;
                Configuracao.NumeroInicial = oDadosImprimir.numeroinicial_tela;
                // NumeroControleFormulario keeps its initial 0 when the function returns null.
                if (oDadosImprimir.numerocontroleformulario_tela != null)
                {
                    Configuracao.NumeroControleFormulario = oDadosImprimir.numerocontroleformulario_tela;
                }

                //alinhamento do documento
                if (pNumero < Configuracao.NumeroInicialASerImpresso || pNumero > Configuracao.NumerofinalaSerImpresso)
                {
                    // Example: with a returned range of 100 to 150, number 151 is refused here.
                    // Number 120 passes, and both bounds are then set to 120.
                    Configuracao.Mensagem = "Documento não está disponível para impressão.";
                    return Configuracao;
                }

                //forçando a impressão somente do número do documento
                Configuracao.NumeroInicialASerImpresso = pNumero;
                // With both bounds equal to pNumero, the later verification and swap calls act on
                // this single number only.
                Configuracao.NumerofinalaSerImpresso = pNumero;
            }
            catch (Exception exc_)
            {
                // On any exception the details go to the Windows event log together with the
                // ConnDB connection string with its password removed. The same text, without the
                // connection string, is returned in Mensagem so the caller logs it as a failed
                // document.
                string mensagemException = exc_.Message == null ? "" : exc_.Message;
                string InnerException = exc_.InnerException == null ? "" : exc_.InnerException.ToString();
                string StackTrace = exc_.StackTrace == null ? "" : exc_.StackTrace;
                string Conexao = RemoverSenhaConexao(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};" + "\r\n InnerException: {1};" + "\r\n StackTrace: {2};" + "\r\n Conexao: {3}", mensagemException, InnerException, StackTrace, Conexao), System.Diagnostics.EventLogEntryType.Error);
                Configuracao.Mensagem = String.Format("Message: {0};" + "\r\n InnerException: {1};" + "\r\n StackTrace: {2}", mensagemException, InnerException, StackTrace);
                return Configuracao;
            }

            return Configuracao;
        }

        /// <summary>
        /// Converts a configured interval into a TimeSpan: pTipoIntervalo 1 means minutes and any
        /// other value means seconds. Example: (5, 1) gives 5 minutes and (5, 2) gives 5 seconds.
        /// Every polling loop uses it for its sleep between passes.
        /// </summary>
        private TimeSpan BuscaTempoPadrao(int pTempoMinuto, int pTipoIntervalo)
        {
            // Starts as a zero span, which is the value returned if the conversion throws.
            TimeSpan Resultado = new TimeSpan();
            try
            {
                if (pTipoIntervalo == 1)
                {
                    Resultado = new TimeSpan(0, pTempoMinuto, 0);
                }
                else
                {
                    Resultado = new TimeSpan(0, 0, pTempoMinuto);
                }
            }
            catch (Exception exc_)
            {
                string mensagemException = exc_.Message == null ? "" : exc_.Message;
                string InnerException = exc_.InnerException == null ? "" : exc_.InnerException.ToString();
                string StackTrace = exc_.StackTrace == null ? "" : exc_.StackTrace;
                string Conexao = RemoverSenhaConexao(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};" + "\r\n InnerException: {1};" + "\r\n StackTrace: {2};" + "\r\n Conexao: {3}", mensagemException, InnerException, StackTrace, Conexao), System.Diagnostics.EventLogEntryType.Error);
            }
            return Resultado;
        }

        /// <summary>
        /// Strips credentials from a connection string before it is written to the event log. The
        /// string is split on ';' and each segment is dropped when its key before '=' is "password"
        /// or "pwd", ignoring case and surrounding spaces. Example: "Server=s;User Id=u; PWD =x"
        /// becomes "Server=s;User Id=u". Null or empty input is returned unchanged.
        /// </summary>
        private static string RemoverSenhaConexao(string pConexao)
        {
            if (String.IsNullOrEmpty(pConexao))
            {
                return pConexao;
            }
            return String.Join(";", pConexao.Split(';').Where(x =>
            {
                string chave = x.Split('=')[0].Trim().ToLowerInvariant();
                return chave != "password" && chave != "pwd";
            }));
        }

        /// <summary>
        /// Prunes the kind-level loop list and, during shutdown, stops or waits for loops that are
        /// still running. It iterates over a copy so entries can be removed from the live list
        /// inside the loop.
        /// </summary>
        public void RemoveThreadLista(LogIncluir plog)
        {
            try
            {
                var lstModel = ControleExecucaoThread.ToList();

                foreach (var iModel in lstModel)
                {
                    // A finished thread is removed, and logged as REMOVIDO when a log is given,
                    // which lets ExecutarProcedimento start that kind again on the same tick.
                    if (!iModel.thrd.IsAlive)
                    {
                        if (plog != null) { plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", iModel.processo, iModel.controle, tipo: "REMOVIDO"); }
                        this.ControleExecucaoThread.Remove(iModel);
                        continue;
                    }

                    // Only when stopping: a loop blocked in sleep, wait or join is aborted, and
                    // any other running loop is joined until it ends. In both cases its entry is
                    // removed.
                    if (!bNonStop)
                    {
                        if (iModel.thrd.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
                        {
                            iModel.thrd.Abort();
                        }
                        else
                        {
                            iModel.thrd.Join();
                        }
                        this.ControleExecucaoThread.Remove(iModel);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only when a log was passed; with a null log they are dropped.
                if (plog != null) { plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThread", erro: ex, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte); }
            }
        }

        /// <summary>
        /// Result of BuscarConfiguracaoImpressao. A non-empty Mensagem marks failure; the other
        /// fields are meaningful only when it is empty.
        /// </summary>
        private class ConfiguracaoImpressao
        {
            public string Mensagem { get;set; }
            public int? DiferenciadorNumeroaserUtilizado { get; set; }
            public int? SerieaserUtilizada { get; set; }
            public string CnpjCpfCodigoaserUtilizado { get; set; }
            public int NumeroInicialASerImpresso { get; set; }
            public int NumerofinalaSerImpresso { get; set; }
            public int? NumeroControleFormulario { get; set; }
            public int NumeroInicial { get; set; }
            public int? FiltrarPorSituacao { get; set; }
            public int QuantidadeDocumentosLote { get; set; }
            public int Contingencia { get; set; }
            public int ModalidadeContingencia { get; set; }
            public int EmissaoEletronica { get; set; }
        }

        /// <summary>
        /// Outcome of a number swap: erro true with a mensagem describing the failed step, or erro
        /// false on success.
        /// </summary>
        private class retornoTrocaNumero
        {
            public Boolean erro { get; set; }
            public String mensagem { get; set; }
        }

        /// <summary>
        /// Registry entry for a started thread: processo is the kind code, controle is the kind
        /// code or the "grupo.empresa.filial.unidade" key, and dtexecucao is the start time.
        /// </summary>
        private class ControleEmissao
        {
            public string processo { get; set; }
            public string controle { get; set; }
            public DateTime dtexecucao { get; set; }
            public Thread thrd { get; set; }
        }

        #region Conhecimento

        /// <summary>
        /// Polling loop for conhecimentos. Each pass opens its own transaction and log, prunes
        /// finished group workers, loads pending documents and starts one worker per unit group
        /// with no live worker. A group whose worker is still busy is left alone; its documents are
        /// found again on a later pass if they are still pending.
        /// </summary>
        public void ExecutarProcedimentoConhecimento()
        {
            try
            {
                while (bNonStop)
                {
                    using (var transacao = new Transacao())
                    {
                        var plog = new LogIncluir(enuCodigoServico.PelvivioProcessarNumeracao, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                        transacao.SetProcedureLog(plog.GravaLog);

                        //Verifica Threads Executados e libera tudo que não estane em execução
                        this.RemoveThreadListaConhecimento(plog);

                        using (var ocon = new conhecimentoRepositorio(transacao.getContext()))
                        {
                            // Cutoff passed to the query. With DiaAnteriorProcessarDocumento = 3,
                            // a pass at noon uses noon three days earlier.
                            DateTime dtFimCarregamento = System.DateTime.Now.AddDays(-ParametroSistema.DiaAnteriorProcessarDocumento);
                            var AConhecimento = ocon.BuscarCTePorTipoInclusaoTrocarNumero(ParametroSistema.TipoInclusaoConhecimento, dtFimCarregamento);
                            // When nothing is pending, the pass only pruned workers and goes
                            // straight to the flag check and sleep.
                            if (AConhecimento.Count() > 0)
                            {
                                // Documents are grouped by the four-part unit key, so each unit's
                                // documents are handled in sequence by one worker while different
                                // units run in parallel.
                                foreach (var item in AConhecimento.GroupBy(x => new { x.grupo, x.empresa, x.filial, x.unidade }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filial, y.Key.unidade, listDoc = y }))
                                {
                                    string cGefu = String.Format("{0}.{1}.{2}.{3}", item.grupo, item.empresa, item.filial, item.unidade);

                                    // A live worker for the same key means this group is skipped
                                    // in this pass, even if new documents for it were found.
                                    var OThreadCreate = ControleExecucaoThreadConhecimento.Where(x => x.processo == "CTE" && x.controle == cGefu).FirstOrDefault();
                                    if (OThreadCreate == null)
                                    {
                                        var oControleEmissao = new ControleEmissao()
                                        {
                                            processo = "CTE",
                                            controle = cGefu,
                                            dtexecucao = DateTime.Now,
                                            thrd = new Thread(() => ThreadConhecimento(item.grupo, item.empresa, item.filial, item.unidade, item.listDoc.ToList()))
                                        };
                                        // Started before being registered, as for the kind-level
                                        // loops; only this loop thread touches
                                        // ControleExecucaoThreadConhecimento.
                                        oControleEmissao.thrd.Start();
                                        this.ControleExecucaoThreadConhecimento.Add(oControleEmissao);
                                        plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadConhecimento", oControleEmissao.processo, oControleEmissao.controle, tipo: "ADICIONADO");
                                    }
                                }
                            }

                        }
                    }

                    // Checked after each pass, so clearing processarConhecimento lets the loop
                    // finish one pass and then end. ExecutarProcedimento starts it again once the
                    // flag is set, after pruning the dead entry.
                    if (!ParametroSistema.processarConhecimento)
                    {
                        break;
                    }

                    // The sleep is skipped when stopping, so shutdown is not delayed by a full
                    // interval.
                    if (bNonStop)
                    {
                        // The interval is recomputed on every pass from the current parameters, so
                        // a reload changes the polling rate without restarting the loop.
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamento, ParametroSistema.TipoIntervaloProcessamento));
                    }
                }

                // On shutdown the loop waits for every live group worker before its own thread
                // ends; a null log is passed because the pass's log belonged to a disposed
                // transaction.
                if (!bNonStop)
                {
                    this.RemoveThreadListaConhecimento(null);
                }

            }
            catch (Exception exc_)
            {
                // Any exception ends this loop thread after it is logged to the Windows event log.
                // ExecutarProcedimento then prunes the dead entry and restarts the loop on a later
                // tick if the flag is still set.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, exc_);
            }
        }

        /// <summary>
        /// Worker body for one group. It creates one Transacao and log for the whole group and
        /// passes the list to ProcessarConhecimento, which begins and ends a transaction for each
        /// document on that same Transacao.
        /// </summary>
        public void ThreadConhecimento(int pGrupo, int pEmpresa, int pFilial, int pUnidade, List<conhecimento> pConhecimento)
        {
            try
            {
                using (var transacao = new Transacao())
                {
                    LogIncluir plog = new LogIncluir(enuCodigoServico.PelvivioProcessarNumeracao, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                    transacao.SetProcedureLog(plog.GravaLog);

                    this.ProcessarConhecimento(pGrupo, pEmpresa, pFilial, pUnidade, pConhecimento, transacao, plog);
                }
            }
            catch (Exception exc_)
            {
                // A failure creating the transaction or log ends this worker; its entry is pruned
                // on the next pass of the loop.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, exc_);
            }
        }

        /// <summary>
        /// For each pending conhecimento, asks fnc_cte_automatico_ratearFuncao for the set of
        /// documents to renumber with it. It then swaps the number of each CTe or NFSe row in
        /// numero order inside one transaction. The first failing row stops the set, and the final
        /// commit happens only when no row failed; a row marked erro may itself commit or roll
        /// back, depending on efetuarrollback.
        /// </summary>
        public void ProcessarConhecimento(int pGrupo, int pEmpresa, int pFilial, int pUnidade, List<conhecimento> pConhecimento, Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                // Keys of conhecimentos already swapped as part of an earlier item's set; later
                // items with the same key are skipped so they are not renumbered twice.
                var Processado = new List<conhecimento>();
                foreach (conhecimento item in pConhecimento)
                {
                    // Matches on the full seven-field key. Example: if the set for item A also
                    // contained item B, B is already in Processado when the loop reaches it, and
                    // it is skipped.
                    if (Processado.Exists(x => x.grupo == item.grupo
                                            && x.empresa == item.empresa
                                            && x.filial == item.filial
                                            && x.unidade == item.unidade
                                            && x.diferenciadornumero == item.diferenciadornumero
                                            && x.serie == item.serie
                                            && x.numero == item.numero
                                            ))
                    {
                        continue;
                    }

                    // Set by any failure, so the commit after the row loop is skipped. The
                    // rollback or commit for that failure has already been issued by then.
                    Boolean bRollback = false;
                    {
                        // A transaction is begun for each item, so one item's failure does not
                        // undo the swaps already committed for earlier items.
                        pTransacao.Begin();
                        try
                        {
                            using (var fncRateando = new fnc_cte_automatico_ratearFuncao(pTransacao.getContext()))
                            {
                                // Rows are materialised and sorted by numero before any swap.
                                // usuarioemissor must have a value here; a null throws and is
                                // handled by the per-item catch.
                                foreach (var fatura in fncRateando.Executar((int)enumTipoDocumento.CTe, item.grupo, item.empresa, item.filial, item.unidade, item.diferenciadornumero, item.serie, item.numero, item.usuarioemissor.Value).ToList().OrderBy(x => x.numero))
                                {
                                    String mensagem = "";
                                    // A row marked erro ends the set. efetuarrollback decides
                                    // whether the work done so far is rolled back or committed,
                                    // and the row's own tipolog is used for the automatic-document
                                    // log.
                                    if (fatura.erro)
                                    {
                                        bRollback = true;
                                        if (fatura.efetuarrollback)
                                        {
                                            pTransacao.Rollback();
                                        }
                                        else
                                        {
                                            pTransacao.Commit();
                                        }
                                        mensagem = fatura.mensagem;
                                        plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarConhecimento", mensagem, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                        plog.GravarLogDocumentoAutomatico(fatura.tipolog, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".ProcessarConhecimento", mensagem, item.usuarioemissor.Value, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                        break;
                                    }
                                    else
                                    {
                                        // Successful rows are logged at debug level with the
                                        // function's message before their swap is attempted.
                                        mensagem = fatura.mensagem;
                                        plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarConhecimento", mensagem, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                        // CTe rows are reloaded by their full key before the swap,
                                        // so the swap works on the current record and not on the
                                        // polling snapshot.
                                        if (fatura.tipodocumento == (int)enumTipoDocumento.CTe)
                                        {
                                            var orepo = new Repositorio.DAL.Repositorios.conhecimentoRepositorio(pTransacao.getContext());
                                            var oconhecimento_trocar = orepo.Find(fatura.grupo, fatura.empresa, fatura.filial, fatura.unidade, fatura.diferenciadornumero, fatura.serie, fatura.numero);
                                            // A missing conhecimento rolls back the whole set, is
                                            // logged in both logs, and stops the set.
                                            if (oconhecimento_trocar == null)
                                            {
                                                pTransacao.Rollback();
                                                bRollback = true;
                                                mensagem = "Não foi possível localizar o conhecimento.";
                                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarConhecimento", mensagem, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".ProcessarConhecimento", mensagem, item.usuarioemissor.Value, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                break;
                                            }

                                            // Runs inside the current transaction;
                                            // trocarNumeroConhecimento never begins, commits or
                                            // rolls back on its own.
                                            var retornoTrocaNum = trocarNumeroConhecimento(oconhecimento_trocar, pTransacao, plog);
                                            if (!retornoTrocaNum.erro)
                                            {
                                                // Only the key fields are stored, since those are
                                                // the only fields the Processado check reads.
                                                Processado.Add(new conhecimento { grupo = oconhecimento_trocar.grupo, empresa = oconhecimento_trocar.empresa, filial = oconhecimento_trocar.filial, unidade = oconhecimento_trocar.unidade, diferenciadornumero = oconhecimento_trocar.diferenciadornumero, serie = oconhecimento_trocar.serie, numero = oconhecimento_trocar.numero });
                                                // On success the next row of the set is processed.
                                                continue;
                                            }
                                            else
                                            {
                                                // A failed swap rolls back every swap done so far in
                                                // this set, and the message from the failing step is
                                                // logged under trocarNumeroConhecimento.
                                                pTransacao.Rollback();
                                                bRollback = true;
                                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroConhecimento", retornoTrocaNum.mensagem, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroConhecimento", retornoTrocaNum.mensagem, item.usuarioemissor.Value, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                break;
                                            }
                                        }
                                        else if (fatura.tipodocumento == (int)enumTipoDocumento.NFSe)
                                        {
                                            var orepo = new Repositorio.DAL.Repositorios.notafiscalservicoRepositorio(pTransacao.getContext());
                                            var onotafiscalservico_trocar = orepo.Find(fatura.grupo, fatura.empresa, fatura.filial, fatura.unidade, fatura.diferenciadornumero, fatura.serie, fatura.numero);
                                            if (onotafiscalservico_trocar == null)
                                            {
                                                pTransacao.Rollback();
                                                bRollback = true;
                                                mensagem = "Não foi possível localizar a nota fiscal serviço.";
                                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarConhecimento", mensagem, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".ProcessarConhecimento", mensagem, item.usuarioemissor.Value, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                break;
                                            }

                                            var retornoTrocaNum = trocarNumeroNotaFiscalServico(onotafiscalservico_trocar, pTransacao, plog);
                                            // A failed NFSe swap rolls back the whole set, as for
                                            // conhecimento rows.
                                            if (retornoTrocaNum.erro)
                                            {
                                                pTransacao.Rollback();
                                                bRollback = true;
                                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroNotaFiscalServico", retornoTrocaNum.mensagem, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroNotaFiscalServico", retornoTrocaNum.mensagem, item.usuarioemissor.Value, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Reached after all rows succeeded, or after a failure has already
                            // resolved the transaction.
                            if (!bRollback)
                            {
                                pTransacao.Commit();
                            }
                        }
                        catch (Exception exc_)
                        {
                            // An exception anywhere in the item rolls it back, and the loop moves
                            // on to the next item.
                            pTransacao.Rollback();
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarConhecimento", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
                        }
                    }

                }
            }
            catch (Exception exc_)
            {
                // Reached only for errors outside the per-item handling, such as in the Processado
                // check.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarConhecimento", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Swaps the provisional number of one conhecimento for the definitive one inside the
        /// caller's transaction. The steps run in order: BuscarConfiguracaoImpressao,
        /// fnc_verifica_dados_imprimir, fnc_conhecimento_busca_numero,
        /// fnc_troca_numeros_documentos_na_impressao, then fnc_busca_faturas_documentos for each
        /// returned number. The first step that fails returns erro = true with its message and
        /// skips the rest; exceptions are also written to the Windows event log.
        /// </summary>
        private retornoTrocaNumero trocarNumeroConhecimento(conhecimento pConhecimento, Transacao pTransacao, LogIncluir plog)
        {
            retornoTrocaNumero retorno = new retornoTrocaNumero();

            var fn_verifica_dados = new Repositorio.DAL.Funcoes.fnc_verifica_dados_imprimirFuncao(pTransacao.getContext());
            var fn_conhecimento_busca_numero = new fnc_conhecimento_busca_numeroFuncao(pTransacao.getContext());
            try
            {
                new Repositorio.DAL.Repositorios.empresa_configuracaoRepositorio(pTransacao.getContext()).Find(pConhecimento.grupo, pConhecimento.empresa);
                new Repositorio.DAL.Repositorios.filialRepositorio(pTransacao.getContext()).Find(pConhecimento.grupo, pConhecimento.empresa, pConhecimento.filial);

                // No CNPJ/CPF code or date is given, so BuscarConfiguracaoImpressao sends NULL for
                // both. codigousuario must have a value; a null throws into the outer catch.
                var configImpressao = BuscarConfiguracaoImpressao(pTransacao, (int)enumTipoDocumento.CTe, pConhecimento.grupo, pConhecimento.empresa, pConhecimento.filial, pConhecimento.unidade, pConhecimento.diferenciadornumero, pConhecimento.serie, pConhecimento.numero, null, null, pConhecimento.codigousuario.Value);
                // A configuration message becomes the swap's error message unchanged.
                if (!String.IsNullOrEmpty(configImpressao.Mensagem))
                {
                    retorno.erro = true;
                    retorno.mensagem = configImpressao.Mensagem;
                    return retorno;
                }
                // Verification uses the series and diferenciador chosen by
                // BuscarConfiguracaoImpressao, with the range already narrowed to this number. Any
                // message from the function aborts the swap before a number is allocated.
                var oVerificacao = fn_verifica_dados.ExecuteProc("fnc_verifica_dados_imprimir"
                    , "6", pConhecimento.grupo.ToString(), pConhecimento.empresa.ToString(), pConhecimento.filial.ToString()
                    , pConhecimento.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString()
                    , configImpressao.SerieaserUtilizada.ToString(), pConhecimento.numero.ToString()
                    , String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'"), "NULL", pConhecimento.codigousuario.ToString()
                    , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString(), "'I'"
                    , configImpressao.NumeroControleFormulario.ToString(), configImpressao.NumeroInicial.ToString(), (configImpressao.FiltrarPorSituacao != null ? configImpressao.FiltrarPorSituacao.ToString() : "NULL")).FirstOrDefault();
                if (!String.IsNullOrEmpty(oVerificacao.mensagem))
                {
                    retorno.erro = true;
                    retorno.mensagem = oVerificacao.mensagem;
                    return retorno;
                }

                // Number allocation has its own try, so its failure is reported with the exception
                // details as the swap's message before the print swap is attempted.
                try
                {
                    fn_conhecimento_busca_numero.ExecuteProc("fnc_conhecimento_busca_numero"
                        , pConhecimento.grupo.ToString(), pConhecimento.empresa.ToString()
                        , pConhecimento.filial.ToString(), pConhecimento.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString()
                        , configImpressao.SerieaserUtilizada.ToString(), pConhecimento.codigousuario.ToString(), configImpressao.NumeroInicial.ToString()
                        , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString());
                }
                catch (Exception exc2_)
                {
                    string mensagemException = exc2_.Message == null ? "" : exc2_.Message;
                    string InnerException = exc2_.InnerException == null ? "" : exc2_.InnerException.ToString();
                    string StackTrace = exc2_.StackTrace == null ? "" : exc2_.StackTrace;
                    string Conexao = RemoverSenhaConexao(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
                    EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};" + "\r\n InnerException: {1};" + "\r\n StackTrace: {2};" + "\r\n Conexao: {3}", mensagemException, InnerException, StackTrace, Conexao), System.Diagnostics.EventLogEntryType.Error);
                    retorno.erro = true;
                    retorno.mensagem = String.Format("Message: {0}," + System.Environment.NewLine + " InnerException: {1}," + System.Environment.NewLine + " StackTrace: {2}", mensagemException, InnerException, StackTrace);
                    return retorno;
                }

                //altera o formulário de impressão dos documentos
                var fn_troca_numeros = new Repositorio.DAL.Funcoes.fnc_troca_numeros_documentos_na_impressaoFuncao(pTransacao.getContext());
                try
                {
                    // The swap receives the same chosen series, diferenciador and narrowed range
                    // as the verification, plus the user code and NumeroInicial.
                    var oretorno = fn_troca_numeros.ExecuteProc<Repositorio.Entidades.Funcoes.fnc_troca_numeros_documentos_na_impressao>("fnc_troca_numeros_documentos_na_impressao", "6", pConhecimento.grupo.ToString(), pConhecimento.empresa.ToString()
                        , pConhecimento.filial.ToString(), pConhecimento.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString(), configImpressao.SerieaserUtilizada.ToString(), pConhecimento.numero.ToString(), String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'"), "NULL"
                        , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString(), pConhecimento.codigousuario.ToString(), configImpressao.NumeroInicial.ToString(), (configImpressao.FiltrarPorSituacao != null ? configImpressao.FiltrarPorSituacao.ToString() : "NULL")).FirstOrDefault();

                    // A zero start or end in the returned range means the function swapped
                    // nothing. This is reported as an error naming the document key.
                    if (oretorno.numeroinicialaserretornado == 0 || oretorno.numerofinalaserretornado == 0)
                    {
                        retorno.erro = true;
                        retorno.mensagem = String.Format("Não foi possível imprimir o documento, (tipodocumento, Grupo, Empresa, Filial, Unidade, DiferenciadorNumero, Serie, Numero) = ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}).", 6, pConhecimento.grupo, pConhecimento.empresa, pConhecimento.filial, pConhecimento.unidade, pConhecimento.diferenciadornumero, pConhecimento.serie, pConhecimento.numero);
                        return retorno;
                    }

                    // Inclusive walk over the returned range: for a range of 40 to 42,
                    // fnc_busca_faturas_documentos runs for 40, 41 and 42 with the chosen series
                    // and CNPJ/CPF code.
                    for (int i = oretorno.numeroinicialaserretornado; i <= oretorno.numerofinalaserretornado; i++)
                    {
                        fn_troca_numeros.ExecuteProc<Repositorio.Entidades.Funcoes.fnc_busca_faturas_documentos>("fnc_busca_faturas_documentos", pConhecimento.grupo.ToString(), pConhecimento.empresa.ToString(), pConhecimento.filial.ToString(), pConhecimento.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString()
                            , configImpressao.SerieaserUtilizada.ToString(), i.ToString(), "6", (String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'")), "NULL");
                    }
                }
                catch (Exception exc2_)
                {
                    string mensagemException = exc2_.Message == null ? "" : exc2_.Message;
                    string InnerException = exc2_.InnerException == null ? "" : exc2_.InnerException.ToString();
                    string StackTrace = exc2_.StackTrace == null ? "" : exc2_.StackTrace;
                    string Conexao = RemoverSenhaConexao(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
                    EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};" + "\r\n InnerException: {1};" + "\r\n StackTrace: {2};" + "\r\n Conexao: {3}", mensagemException, InnerException, StackTrace, Conexao), System.Diagnostics.EventLogEntryType.Error);
                    retorno.erro = true;
                    retorno.mensagem = String.Format("Message: {0}," + System.Environment.NewLine + " InnerException: {1}," + System.Environment.NewLine + " StackTrace: {2}", mensagemException, InnerException, StackTrace);
                    return retorno;
                }
            }
            catch (Exception exc_)
            {
                string mensagemException = exc_.Message == null ? "" : exc_.Message;
                string InnerException = exc_.InnerException == null ? "" : exc_.InnerException.ToString();
                string StackTrace = exc_.StackTrace == null ? "" : exc_.StackTrace;
                string Conexao = RemoverSenhaConexao(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};" + "\r\n InnerException: {1};" + "\r\n StackTrace: {2};" + "\r\n Conexao: {3}", mensagemException, InnerException, StackTrace, Conexao), System.Diagnostics.EventLogEntryType.Error);
                retorno.erro = true;
                retorno.mensagem = String.Format("Message: {0}," + System.Environment.NewLine + " InnerException: {1}," + System.Environment.NewLine + " StackTrace: {2}", mensagemException, InnerException, StackTrace);
                return retorno;
            }

            // Every step has passed when this line is reached.
            retorno.erro = false;

            return retorno;
        }

        /// <summary>
        /// Same pruning as RemoveThreadLista, but for the conhecimento group workers. On shutdown
        /// every live worker is joined rather than aborted, so the loop waits until each group
        /// finishes its current list.
        /// </summary>
        private void RemoveThreadListaConhecimento(LogIncluir plog)
        {
            try
            {
                var lstModel = ControleExecucaoThreadConhecimento.ToList();

                foreach (var iModel in lstModel)
                {
                    if (!iModel.thrd.IsAlive)
                    {
                        if (plog != null) { plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadConhecimento", iModel.processo, iModel.controle, tipo: "REMOVIDO"); }
                        this.ControleExecucaoThreadConhecimento.Remove(iModel);
                        continue;
                    }

                    if (!bNonStop)
                    {
                        iModel.thrd.Join();
                        this.ControleExecucaoThreadConhecimento.Remove(iModel);
                    }
                }
            }
            catch (Exception ex)
            {
                if (plog != null) { plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThreadConhecimento", erro: ex, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte); }
            }
        }

        #endregion

        #region Manifesto

        /// <summary>
        /// Polling loop for manifestos, with the same pass structure as the conhecimento loop. It
        /// prunes workers, queries pending manifestos for TipoInclusaoManifesto within the day
        /// cutoff, and starts one worker per unit key with no live worker.
        /// </summary>
        private void ExecutarProcedimentoManifesto()
        {
            try
            {
                while (bNonStop)
                {
                    using (var transacao = new Transacao())
                    {
                        var plog = new LogIncluir(enuCodigoServico.PelvivioProcessarNumeracao, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                        transacao.SetProcedureLog(plog.GravaLog);

                        //Verifica ThreadsManifesto Executados e libera tudo que não estane em execução
                        this.RemoveThreadListaManifesto(plog);

                        using (var orepo = new manifestoRepositorio(transacao.getContext()))
                        {
                            // Same cutoff rule as the other loops: now minus
                            // DiaAnteriorProcessarDocumento days.
                            DateTime dtFimCarregamento = System.DateTime.Now.AddDays(-ParametroSistema.DiaAnteriorProcessarDocumento);
                            var ManifestoGerar = orepo.BuscarManifestoTipoInclusaoTrocarNumero(ParametroSistema.TipoInclusaoManifesto, dtFimCarregamento);
                            if (ManifestoGerar.Count() > 0)
                            {
                                foreach (var item in ManifestoGerar.GroupBy(x => new { x.grupo, x.empresa, x.filial, x.unidade }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filial, y.Key.unidade, listDoc = y }))
                                {
                                    string cGefu = String.Format("{0}.{1}.{2}.{3}", item.grupo, item.empresa, item.filial, item.unidade);

                                    // Skips groups whose worker is still running; their manifestos
                                    // are found again on a later pass if still pending.
                                    var OThreadCreate = ControleExecucaoThreadManifesto.Where(x => x.processo == "MANIFESTO" && x.controle == cGefu).FirstOrDefault();
                                    if (OThreadCreate == null)
                                    {
                                        var oControleEmissao = new ControleEmissao()
                                        {
                                            processo = "MANIFESTO",
                                            controle = cGefu,
                                            dtexecucao = DateTime.Now,
                                            thrd = new Thread(() => ThreadManifesto(item.grupo, item.empresa, item.filial, item.unidade, item.listDoc.ToList()))
                                        };
                                        oControleEmissao.thrd.Start();
                                        this.ControleExecucaoThreadManifesto.Add(oControleEmissao);
                                        plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadManifesto", oControleEmissao.processo, oControleEmissao.controle, tipo: "ADICIONADO");
                                    }
                                }
                            }
                        }
                    }

                    // Clearing processarManifesto ends the loop after the current pass;
                    // ExecutarProcedimento restarts it once the flag is set again.
                    if (!ParametroSistema.processarManifesto)
                    {
                        break;
                    }

                    if (bNonStop)
                    {
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamento, ParametroSistema.TipoIntervaloProcessamento));
                    }
                }

                // On shutdown the loop joins every live manifesto worker before ending.
                if (!bNonStop)
                {
                    this.RemoveThreadListaManifesto(null);
                }

            }
            catch (Exception exc_)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, exc_);
            }
        }

        /// <summary>
        /// One Transacao and log per group. ProcessarManifesto leaves all transaction control to
        /// trocarNumeroManifesto.
        /// </summary>
        private void ThreadManifesto(int pGrupo, int pEmpresa, int pFilial, int pUnidade, List<manifesto> pManifesto)
        {
            try
            {
                using (var transacao = new Transacao())
                {
                    LogIncluir plog = new LogIncluir(enuCodigoServico.PelvivioProcessarNumeracao, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                    transacao.SetProcedureLog(plog.GravaLog);

                    this.ProcessarManifesto(pGrupo, pEmpresa, pFilial, pUnidade, pManifesto, transacao, plog);
                }
            }
            catch (Exception exc_)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, exc_);
            }
        }

        /// <summary>
        /// Handles each manifesto independently. trocarNumeroManifesto logs and resolves its own
        /// failures, so one failing manifesto does not stop the others. No duplicate check is made
        /// here, unlike the conhecimento flow, because no manifesto set is swapped together.
        /// </summary>
        public void ProcessarManifesto(int pGrupo, int pEmpresa, int pFilial, int pUnidade, List<manifesto> pManifesto, Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                foreach (var iManifesto in pManifesto)
                {
                    trocarNumeroManifesto(iManifesto, pTransacao, plog);
                }
            }
            catch (Exception exc_)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarManifesto", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Checks one manifesto in order: empresa configuration, unit parameters, afretamento print
        /// order, print configuration, print data verification, PEF TAC check and insurance
        /// averbação. It returns at the first failure after logging it in both logs. Only when all
        /// checks pass does it begin a transaction to block, swap the number and, when linked, swap
        /// the afretamento, committing these together.
        /// </summary>
        private void trocarNumeroManifesto(manifesto pManifesto, Transacao pTransacao, LogIncluir plog)
        {
            string mensagem = "";

            var fn_verifica_dados = new Repositorio.DAL.Funcoes.fnc_verifica_dados_imprimirFuncao(pTransacao.getContext());
            try
            {
                // Unit parameters are read for manifesto type code 23, the same code used in every
                // log of this method.
                var empresa_config = new Repositorio.DAL.Repositorios.empresa_configuracaoRepositorio(pTransacao.getContext()).Find(pManifesto.grupo, pManifesto.empresa);
                var orepo_param = new Repositorio.DAL.Repositorios.unidade_parametroRepositorio(pTransacao.getContext()).Find(pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade, 23);
                new Repositorio.DAL.Repositorios.filialRepositorio(pTransacao.getContext()).Find(pManifesto.grupo, pManifesto.empresa, pManifesto.filial);

                // Missing company configuration is logged as a warning and as an
                // automatic-document error, and the manifesto is left for a later pass.
                if (empresa_config == null)
                {
                    mensagem = String.Format("Grupo - {0}, Empresa - {1} não possui configurações informada.", pManifesto.grupo, pManifesto.empresa);
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroManifesto", mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroManifesto", mensagem, pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    return;
                }

                // Missing unit parameters for type 23 end the attempt the same way.
                if (orepo_param == null)
                {
                    mensagem = String.Format("Grupo - {0}, Empresa - {1}, Filial - {2}, Unidade - {3} não possui parâmetros informado."
                        , pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade);
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroManifesto", mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroManifesto", mensagem, pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    return;
                }

                // Refuses the manifesto when all of these hold: it has an afretamento number above
                // 1000000, pagamentoeletronicofrete is 1 or 3, and the unit's
                // imprimirafretamentoaposdocumento is 2. Example: afretamento 1000005 with payment
                // code 3 and setting 2 is refused; with afretamento 999999 the rule does not
                // apply.
                if ((pManifesto.numeroafretamento != null) && (new int[] { 1, 3 }.Contains((int)pManifesto.pagamentoeletronicofrete)) && (pManifesto.numeroafretamento > 1000000) && (orepo_param.imprimirafretamentoaposdocumento == 2))
                {
                    mensagem = "Esta parametrizado para não imprimir o afretamento após a impressão do manifesto.\r\nFavor imprimir o afretamento antes de imprimir o manifesto.";
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroManifesto", mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroManifesto", mensagem, pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    return;
                }

                // Print configuration for type 23; a Mensagem, if present, is logged and ends the
                // attempt.
                var configImpressao = BuscarConfiguracaoImpressao(pTransacao, 23, pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade, pManifesto.diferenciadornumero, pManifesto.serie, pManifesto.numero, null, null, pManifesto.codigousuario.Value);
                if (!String.IsNullOrEmpty(configImpressao.Mensagem))
                {
                    mensagem = configImpressao.Mensagem;
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroManifesto", mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroManifesto", mensagem, pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    return;
                }
                // Same verification call as the other document types, with literal type "23" and
                // the series and range chosen by BuscarConfiguracaoImpressao.
                var oVerificacao = fn_verifica_dados.ExecuteProc("fnc_verifica_dados_imprimir"
                    , "23", pManifesto.grupo.ToString(), pManifesto.empresa.ToString(), pManifesto.filial.ToString()
                    , pManifesto.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString()
                    , configImpressao.SerieaserUtilizada.ToString(), pManifesto.numero.ToString()
                    , String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'"), "NULL", pManifesto.codigousuario.ToString()
                    , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString(), "'I'"
                    , configImpressao.NumeroControleFormulario.ToString(), configImpressao.NumeroInicial.ToString(), (configImpressao.FiltrarPorSituacao != null ? configImpressao.FiltrarPorSituacao.ToString() : "NULL")).FirstOrDefault();
                if (!String.IsNullOrEmpty(oVerificacao.mensagem))
                {
                    mensagem = oVerificacao.mensagem;
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroManifesto", mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroManifesto", mensagem, pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    return;
                }

                // False means the TAC check failed and has already been logged, so nothing more is
                // written here.
                if (!verificaPefTacEquiparado(pManifesto, pTransacao, plog))
                {
                    return;
                }

                // Averbação runs before the number swap. A pending or failed averbação leaves the
                // manifesto unnumbered, to be tried again on a later pass.
                if (!EmitirAverbacaoManifesto(pManifesto, pTransacao, plog))
                {
                    return;
                }

                try
                {
                    // Everything from here to the commit forms one unit of work: the block, the
                    // swap and the afretamento swap are rolled back together on any failure.
                    pTransacao.Begin();
                    // Called with only the manifesto's grupo, empresa, filial and unidade, before
                    // the swap, inside the same transaction.
                    new Repositorio.DAL.Repositorios.manifestoRepositorio(pTransacao.getContext()).BloquerManifestoMaiorUmMilhao(pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade);
                    var fn_troca_numeros = new Repositorio.DAL.Funcoes.fnc_troca_numeros_documentos_na_impressaoFuncao(pTransacao.getContext());
                    var retorno = fn_troca_numeros.ExecuteProc<Repositorio.Entidades.Funcoes.fnc_troca_numeros_documentos_na_impressao>("fnc_troca_numeros_documentos_na_impressao", "23", pManifesto.grupo.ToString(), pManifesto.empresa.ToString()
                        , pManifesto.filial.ToString(), pManifesto.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString(), configImpressao.SerieaserUtilizada.ToString(), pManifesto.numero.ToString(), String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'"), "NULL"
                        , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString(), pManifesto.codigousuario.ToString(), configImpressao.NumeroInicial.ToString(), (configImpressao.FiltrarPorSituacao != null ? configImpressao.FiltrarPorSituacao.ToString() : "NULL")).FirstOrDefault();

                    // Zero in either bound means no swap happened. The transaction is rolled back,
                    // which also undoes the block call above.
                    if (retorno.numeroinicialaserretornado == 0 || retorno.numerofinalaserretornado == 0)
                    {
                        pTransacao.Rollback();
                        mensagem = String.Format("Não foi possível imprimir o documento, (tipodocumento, Grupo, Empresa, Filial, Unidade, DiferenciadorNumero, Serie, Numero) = ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}).", 23, pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade, pManifesto.diferenciadornumero, pManifesto.serie, pManifesto.numero);
                        plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroManifesto", mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                        plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroManifesto", mensagem, pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                        return;
                    }
                    else
                    {
                        // Same threshold as the earlier check: only afretamento numbers above
                        // 1000000 are swapped with the manifesto, and the record is found by the
                        // afretamento's own filial, unidade and diferenciador.
                        if ((pManifesto.numeroafretamento != null) && (pManifesto.numeroafretamento > 1000000))
                        {
                            var vAfretamento = new Repositorio.DAL.Repositorios.afretamentoRepositorio(pTransacao.getContext()).Find(pManifesto.grupo, pManifesto.empresa, pManifesto.filialafretamento, pManifesto.unidadeafretamento, pManifesto.diferenciadornumeroafretamento, pManifesto.numeroafretamento);
                            if (vAfretamento != null)
                            {
                                var retornoTrocaNum = trocarNumeroAfretamento(vAfretamento, pTransacao, plog);
                                // A failed afretamento swap also rolls back the manifesto swap.
                                // The warning is logged under type 24 with the afretamento's key,
                                // and the automatic-document log under the manifesto.
                                if (retornoTrocaNum.erro)
                                {
                                    pTransacao.Rollback();
                                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroAfretamento", retornoTrocaNum.mensagem, tipodocumento: 24, grupo: vAfretamento.grupo, empresa: vAfretamento.empresa, filial: vAfretamento.filial, unidade: vAfretamento.unidade, diferenciadornumero: vAfretamento.diferenciadornumero, numero: vAfretamento.numero);
                                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroAfretamento", retornoTrocaNum.mensagem, pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                                    return;
                                }
                            }
                            else
                            {
                                // A linked afretamento number with no record cancels the whole
                                // unit of work.
                                pTransacao.Rollback();
                                mensagem = "Não foi possível encontrar o afretamento vinculado ao manifesto.";
                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroAfretamento", mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroAfretamento", mensagem, pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                                return;
                            }
                        }

                    }

                    // Commits only when the swap returned a range and any linked afretamento was
                    // swapped.
                    pTransacao.Commit();
                }
                catch (Exception exc_)
                {
                    // Exceptions inside the transaction roll it back before logging.
                    pTransacao.Rollback();
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".trocarNumeroManifesto", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroManifesto", erro: exc_, pCodigoUsuario: pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                }
            }
            catch (Exception exc_)
            {
                // Failures before Begin land here, so there is no rollback.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".trocarNumeroManifesto", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroManifesto", erro: exc_, pCodigoUsuario: pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
            }
        }

        /// <summary>
        /// Swaps the number of an afretamento inside the caller's transaction, running print
        /// configuration, verification and fnc_troca_numeros_documentos_na_impressao with literal
        /// type "24" and series "NULL". Unlike the conhecimento swap, it has no number allocation
        /// step and no walk over the returned range. The first failing step returns erro = true
        /// with its message.
        /// </summary>
        private retornoTrocaNumero trocarNumeroAfretamento(afretamento pAfretamento, Transacao pTransacao, LogIncluir plog)
        {
            retornoTrocaNumero retorno = new retornoTrocaNumero();

            var fn_verifica_dados = new Repositorio.DAL.Funcoes.fnc_verifica_dados_imprimirFuncao(pTransacao.getContext());
            try
            {
                new Repositorio.DAL.Repositorios.empresa_configuracaoRepositorio(pTransacao.getContext()).Find(pAfretamento.grupo, pAfretamento.empresa);
                new Repositorio.DAL.Repositorios.filialRepositorio(pTransacao.getContext()).Find(pAfretamento.grupo, pAfretamento.empresa, pAfretamento.filial);

                // A null series is passed, so BuscarConfiguracaoImpressao uses the unit's
                // seriepadrao when utilizarseriedistinta is 1 and NULL otherwise. The calls below
                // send "NULL" in either case.
                var configImpressao = BuscarConfiguracaoImpressao(pTransacao, 24, pAfretamento.grupo, pAfretamento.empresa, pAfretamento.filial, pAfretamento.unidade, pAfretamento.diferenciadornumero, null, pAfretamento.numero, null, null, pAfretamento.codigousuario.Value);
                if (!String.IsNullOrEmpty(configImpressao.Mensagem))
                {
                    retorno.erro = true;
                    retorno.mensagem = configImpressao.Mensagem;
                    return retorno;
                }
                var oVerificacao = fn_verifica_dados.ExecuteProc("fnc_verifica_dados_imprimir"
                    , "24", pAfretamento.grupo.ToString(), pAfretamento.empresa.ToString(), pAfretamento.filial.ToString()
                    , pAfretamento.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString()
                    , "NULL", pAfretamento.numero.ToString()
                    , String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'"), "NULL", pAfretamento.codigousuario.ToString()
                    , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString(), "'I'"
                    , configImpressao.NumeroControleFormulario.ToString(), configImpressao.NumeroInicial.ToString(), (configImpressao.FiltrarPorSituacao != null ? configImpressao.FiltrarPorSituacao.ToString() : "NULL")).FirstOrDefault();
                // A verification message aborts the swap and is returned as the error.
                if (!String.IsNullOrEmpty(oVerificacao.mensagem))
                {
                    retorno.erro = true;
                    retorno.mensagem = oVerificacao.mensagem;
                    return retorno;
                }

                //altera o formulário de impressão dos documentos
                var fn_troca_numeros = new Repositorio.DAL.Funcoes.fnc_troca_numeros_documentos_na_impressaoFuncao(pTransacao.getContext());
                try
                {
                    var oretorno = fn_troca_numeros.ExecuteProc<Repositorio.Entidades.Funcoes.fnc_troca_numeros_documentos_na_impressao>("fnc_troca_numeros_documentos_na_impressao", "24", pAfretamento.grupo.ToString(), pAfretamento.empresa.ToString()
                        , pAfretamento.filial.ToString(), pAfretamento.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString(), "NULL", pAfretamento.numero.ToString(), String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'"), "NULL"
                        , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString(), pAfretamento.codigousuario.ToString(), configImpressao.NumeroInicial.ToString(), (configImpressao.FiltrarPorSituacao != null ? configImpressao.FiltrarPorSituacao.ToString() : "NULL")).FirstOrDefault();

                    // Zero in either returned bound is reported as a failure naming the
                    // afretamento key, without a series.
                    if (oretorno.numeroinicialaserretornado == 0 || oretorno.numerofinalaserretornado == 0)
                    {
                        retorno.erro = true;
                        retorno.mensagem = String.Format("Não foi possível imprimir o documento, (tipodocumento, Grupo, Empresa, Filial, Unidade, DiferenciadorNumero, Numero) = ({0}, {1}, {2}, {3}, {4}, {5}, {6}).", 24, pAfretamento.grupo, pAfretamento.empresa, pAfretamento.filial, pAfretamento.unidade, pAfretamento.diferenciadornumero, pAfretamento.numero);
                        return retorno;
                    }
                }
                catch (Exception exc2_)
                {
                    string mensagemException = exc2_.Message == null ? "" : exc2_.Message;
                    string InnerException = exc2_.InnerException == null ? "" : exc2_.InnerException.ToString();
                    string StackTrace = exc2_.StackTrace == null ? "" : exc2_.StackTrace;
                    string Conexao = RemoverSenhaConexao(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
                    EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};" + "\r\n InnerException: {1};" + "\r\n StackTrace: {2};" + "\r\n Conexao: {3}", mensagemException, InnerException, StackTrace, Conexao), System.Diagnostics.EventLogEntryType.Error);
                    retorno.erro = true;
                    retorno.mensagem = String.Format("Message: {0}," + System.Environment.NewLine + " InnerException: {1}," + System.Environment.NewLine + " StackTrace: {2}", mensagemException, InnerException, StackTrace);
                    return retorno;
                }
            }
            catch (Exception exc_)
            {
                string mensagemException = exc_.Message == null ? "" : exc_.Message;
                string InnerException = exc_.InnerException == null ? "" : exc_.InnerException.ToString();
                string StackTrace = exc_.StackTrace == null ? "" : exc_.StackTrace;
                string Conexao = RemoverSenhaConexao(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};" + "\r\n InnerException: {1};" + "\r\n StackTrace: {2};" + "\r\n Conexao: {3}", mensagemException, InnerException, StackTrace, Conexao), System.Diagnostics.EventLogEntryType.Error);
                retorno.erro = true;
                retorno.mensagem = String.Format("Message: {0}," + System.Environment.NewLine + " InnerException: {1}," + System.Environment.NewLine + " StackTrace: {2}", mensagemException, InnerException, StackTrace);
                return retorno;
            }

            // All steps have passed when this line is reached.
            retorno.erro = false;

            return retorno;
        }

        /// <summary>
        /// Requests insurance averbação for the manifesto and reports whether any record is still
        /// pending or in error. It records the request with fnc_averbacaoseguro_incluir, calls the
        /// Averbacao web service for each pending or failed record, then queries again. There is no
        /// try here, so exceptions reach the outer catch of trocarNumeroManifesto.
        /// </summary>
        private bool EmitirAverbacaoManifesto(manifesto pManifesto, Transacao pTransacao, LogIncluir plog)
        {
            var empresaConfiguracaoRepositorio = new empresa_configuracaoRepositorio(pTransacao.getContext());
            // Used below without a null check; trocarNumeroManifesto has already returned when
            // this configuration is missing.
            var empresa_configuracao = empresaConfiguracaoRepositorio.Find(pManifesto.grupo, pManifesto.empresa);

            var emissaodocumento = new Repositorio.DAL.Funcoes.fnc_averbacaoseguro_incluirFuncao(pTransacao.getContext());

            // cUrlWebService ends with "/" after ExecutarProcedimento, so the relative service
            // path is appended directly.
            string UrlLocationAverbacao = cUrlWebService + "DrateVio/EDIWS/Averbacao.asmx";

            var averbacaoSeguroRepositorio = new averbacaoseguroRepositorio(pTransacao.getContext());
            // Records the averbação request for type 23 with the manifesto's key. The manifesto
            // number is passed twice and the user code once, with the literal codes as shown.
            emissaodocumento.Executar(1, 23, pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade, pManifesto.diferenciadornumero, pManifesto.serie, pManifesto.numero, pManifesto.numero, pManifesto.codigousuario.Value, 2);

            Services.Averbacao.Averbacao oAverbacao = new Services.Averbacao.Averbacao();
            // Records still pending or in error for this manifesto. Each one is sent with the
            // company's chaveacessowebservicedocumentoeletronico and the record's grupo, empresa
            // and sequencia.
            var infAverbado = averbacaoSeguroRepositorio.averbacaoSeguroPendenteErroManifesto(pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade, pManifesto.diferenciadornumero, pManifesto.serie, pManifesto.numero);
            foreach (var obj in infAverbado)
            {
                Services.Averbacao.Averbacao.retornoaverbardocumento retavr = oAverbacao.AverbarDocumento(UrlLocationAverbacao, empresa_configuracao.chaveacessowebservicedocumentoeletronico, obj.grupo, obj.empresa, obj.sequencia);
                // The service's reply decides whether anything is logged. When gravarlog is true,
                // both logs are written with the service's tipolog, rotina and mensagem.
                if (retavr.gravarlog == true)
                {
                    plog.GravarLog(retavr.tipolog, retavr.rotina, retavr.mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, retavr.rotina, retavr.mensagem, pManifesto.codigousuario.Value, 23, pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade, pManifesto.diferenciadornumero, pManifesto.serie, pManifesto.numero);
                }
            }

            //Se a averbação não foi realizada, vai retornar o erro e não irá trocar o número.
            if (averbacaoSeguroRepositorio.averbacaoSeguroPendenteErroManifesto(pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade, pManifesto.diferenciadornumero, pManifesto.serie, pManifesto.numero).FirstOrDefault() != null)
            {
                String mensagem = "Houve erro no processo de Averbação de seguro, não foi possível realizar a impressão do manifesto.";
                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".EmitirAverbacaoManifesto", mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".EmitirAverbacaoManifesto", mensagem, pManifesto.codigousuario.Value, 23, pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade, pManifesto.diferenciadornumero, pManifesto.serie, pManifesto.numero);
                return false;
            }

            // True only when the re-query found no pending or failed record.
            return true;
        }

        /// <summary>
        /// Blocks the manifesto when the vehicle owner's TAC-equiparado flag disagrees with the PEF
        /// administrator. The check applies only when empresa parameter 133 exists with
        /// definicaotacequiparado 3 and pagamentoeletronicofrete is 1. Otherwise, or when the owner
        /// has no cadastro, it returns true. Any exception returns false after logging.
        /// </summary>
        private Boolean verificaPefTacEquiparado(manifesto pManifesto, Transacao pTransacao, LogIncluir plog)
        {
            string mensagem = "";
            try
            {
                var empresaParametroRepositorio = new empresa_parametroRepositorio(pTransacao.getContext());
                var empresa_parametro = empresaParametroRepositorio.Find(pManifesto.grupo, pManifesto.empresa, 133);

                //se a parametrização é para verifica o frota, senão não faz nada
                if ((empresa_parametro != null) && (empresa_parametro.definicaotacequiparado == 3) && (pManifesto.pagamentoeletronicofrete == 1))
                {
                    //buscar os dados do proprietário do veículo mdf (frota)
                    var cadastroRepositorio = new cadastroRepositorio(pTransacao.getContext());
                    // The owner is looked up by the manifesto's vehicle CNPJ/CPF code; with no
                    // cadastro the check is skipped and the method returns true.
                    var cadastro = cadastroRepositorio.Find(pManifesto.cnpjcpfcodigoveiculo);
                    if (cadastro != null)
                    {
                        //fazer a consulta pela administradora
                        Repositorio.Services.WS.PEF.PEF PEF = new Services.WS.PEF.PEF();
                        // The endpoint is built from the normalised root, like the Averbacao URL.
                        PEF.Url = cUrlWebService + "DrateVio/EDIWS/PEF.asmx";
                        // administradorapef must have a value here; a null throws, and the catch
                        // below returns false.
                        RetornoWSRoterizacao oRetornoWSRoterizacao = PEF.ConsultarRNTRC(pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade
                                                                                        , pManifesto.cnpjcpfcodigoveiculo, pManifesto.administradorapef.Value);

                        // A service error blocks the manifesto, using the service's full message
                        // for both logs.
                        if (oRetornoWSRoterizacao.Erro)
                        {
                            mensagem = oRetornoWSRoterizacao.MensagemCompleta;
                            plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".verificaPefTacEquiparado", mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                            plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".verificaPefTacEquiparado", mensagem, pManifesto.codigousuario.Value, 23, pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade, pManifesto.diferenciadornumero, pManifesto.serie, pManifesto.numero);
                            return false;
                        }

                        // Compares the service's flag with cadastro.tacequiparado == 1. Example:
                        // if the service reports equiparado and tacequiparado is 0, true differs
                        // from false and the manifesto is blocked; with tacequiparado 1 they
                        // match.
                        if (Convert.ToBoolean(oRetornoWSRoterizacao.AnttRntrcEquiparadoTac) != (cadastro.tacequiparado == 1))
                        {
                            mensagem = "Definição de TAC ou equiparado do proprietário do veículo é diferente do retornado pela administradora do PEF. Manifesto não poderá ser impresso.";
                            plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".verificaPefTacEquiparado", mensagem, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                            plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".verificaPefTacEquiparado", mensagem, pManifesto.codigousuario.Value, 23, pManifesto.grupo, pManifesto.empresa, pManifesto.filial, pManifesto.unidade, pManifesto.diferenciadornumero, pManifesto.serie, pManifesto.numero);
                            return false;
                        }
                    }

                }
            }
            catch (Exception exc_)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".verificaPefTacEquiparado", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".verificaPefTacEquiparado", erro: exc_, pCodigoUsuario: pManifesto.codigousuario.Value, tipodocumento: 23, grupo: pManifesto.grupo, empresa: pManifesto.empresa, filial: pManifesto.filial, unidade: pManifesto.unidade, diferenciadornumero: pManifesto.diferenciadornumero, serie: pManifesto.serie, numero: pManifesto.numero);
                // An unexpected error blocks the manifesto instead of letting it through.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as the conhecimento variant, for manifesto workers: finished workers are pruned,
        /// and live ones are joined on shutdown.
        /// </summary>
        private void RemoveThreadListaManifesto(LogIncluir plog)
        {
            try
            {
                var lstModel = ControleExecucaoThreadManifesto.ToList();

                foreach (var iModel in lstModel)
                {
                    if (!iModel.thrd.IsAlive)
                    {
                        if (plog != null) { plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadManifesto", iModel.processo, iModel.controle, tipo: "REMOVIDO"); }
                        this.ControleExecucaoThreadManifesto.Remove(iModel);
                        continue;
                    }

                    if (!bNonStop)
                    {
                        iModel.thrd.Join();
                        this.ControleExecucaoThreadManifesto.Remove(iModel);
                    }
                }
            }
            catch (Exception ex)
            {
                if (plog != null) { plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThreadManifesto", erro: ex, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte); }
            }
        }

        #endregion

        #region NotaFiscalSaida

        /// <summary>
        /// Polling loop for notas fiscais de saída, with the same structure as the other loops,
        /// using TipoInclusaoNotaFiscalSaida and ControleExecucaoThreadNotaFiscalSaida.
        /// </summary>
        private void ExecutarProcedimentoNotaFiscalSaida()
        {
            try
            {
                while (bNonStop)
                {
                    using (var transacao = new Transacao())
                    {
                        var plog = new LogIncluir(enuCodigoServico.PelvivioProcessarNumeracao, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                        transacao.SetProcedureLog(plog.GravaLog);

                        //Verifica Threads Executados e libera tudo que não estane em execução
                        this.RemoveThreadListaNotaFiscalSaida(plog);

                        using (var orepo = new notafiscalsaidaRepositorio(transacao.getContext()))
                        {
                            // Same cutoff rule: now minus DiaAnteriorProcessarDocumento days.
                            DateTime dtFimCarregamento = System.DateTime.Now.AddDays(-ParametroSistema.DiaAnteriorProcessarDocumento);
                            var NotafiscalsaidaGerar = orepo.BuscarNFePorTipoInclusaoTrocarNumero(ParametroSistema.TipoInclusaoNotaFiscalSaida, dtFimCarregamento);
                            if (NotafiscalsaidaGerar.Count() > 0)
                            {
                                foreach (var item in NotafiscalsaidaGerar.GroupBy(x => new { x.grupo, x.empresa, x.filial, x.unidade }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filial, y.Key.unidade, listDoc = y }))
                                {
                                    string cGefu = String.Format("{0}.{1}.{2}.{3}", item.grupo, item.empresa, item.filial, item.unidade);

                                    // A live worker for the same unit key means this group waits
                                    // for a later pass.
                                    var OThreadCreate = ControleExecucaoThreadNotaFiscalSaida.Where(x => x.processo == "NOTAFISCALSAIDA" && x.controle == cGefu).FirstOrDefault();
                                    if (OThreadCreate == null)
                                    {
                                        var oControleEmissao = new ControleEmissao()
                                        {
                                            processo = "NOTAFISCALSAIDA",
                                            controle = cGefu,
                                            dtexecucao = DateTime.Now,
                                            thrd = new Thread(() => ThreadNotaFiscalSaida(item.grupo, item.empresa, item.filial, item.unidade, item.listDoc.ToList()))
                                        };
                                        oControleEmissao.thrd.Start();
                                        this.ControleExecucaoThreadNotaFiscalSaida.Add(oControleEmissao);
                                        plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadNotaFiscalSaida", oControleEmissao.processo, oControleEmissao.controle, tipo: "ADICIONADO");
                                    }
                                }
                            }
                        }
                    }

                    // Clearing processarNotaFiscalSaida ends the loop after the current pass.
                    if (!ParametroSistema.processarNotaFiscalSaida)
                    {
                        break;
                    }

                    if (bNonStop)
                    {
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamento, ParametroSistema.TipoIntervaloProcessamento));
                    }
                }

                // On shutdown the loop joins every live worker before ending.
                if (!bNonStop)
                {
                    this.RemoveThreadListaNotaFiscalSaida(null);
                }

            }
            catch (Exception exc_)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, exc_);
            }
        }

        /// <summary>
        /// One Transacao and log per group for ProcessarNotaFiscalSaida, which leaves transaction
        /// control to trocarNumeroNotaFiscalSaida.
        /// </summary>
        private void ThreadNotaFiscalSaida(int pGrupo, int pEmpresa, int pFilial, int pUnidade, List<notafiscalsaida> pNotaFiscalSaida)
        {
            try
            {
                using (var transacao = new Transacao())
                {
                    LogIncluir plog = new LogIncluir(enuCodigoServico.PelvivioProcessarNumeracao, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                    transacao.SetProcedureLog(plog.GravaLog);

                    this.ProcessarNotaFiscalSaida(pGrupo, pEmpresa, pFilial, pUnidade, pNotaFiscalSaida, transacao, plog);
                }
            }
            catch (Exception exc_)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, exc_);
            }
        }

        /// <summary>
        /// Reloads each note by its full key, including cnpjcpfcodigoemissor, and swaps it. Each
        /// note has its own try, so a failure is logged and the next note still runs.
        /// </summary>
        public void ProcessarNotaFiscalSaida(int pGrupo, int pEmpresa, int pFilial, int pUnidade, List<notafiscalsaida> pNotaFiscalSaida, Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                using (var orepo = new notafiscalsaidaRepositorio(pTransacao.getContext()))
                {
                    foreach (notafiscalsaida item in pNotaFiscalSaida)
                    {
                        try
                        {
                            var ONotafiscalsaida_trocar = orepo.Find(item.grupo, item.empresa, item.filial, item.unidade, item.cnpjcpfcodigoemissor, item.diferenciadornumero, item.serie, item.numero);
                            // A note no longer found is only logged as a warning, without an
                            // automatic-document log, and is skipped.
                            if (ONotafiscalsaida_trocar == null)
                            {
                                String mensagem = "Não foi possível localizar a nota fiscal de saída.";
                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarNotaFiscalSaida", mensagem, tipodocumento: 12, grupo: item.grupo, empresa: item.empresa, filial: item.filial, unidade: item.unidade, diferenciadornumero: item.diferenciadornumero, serie: item.serie, numero: item.numero);
                                continue;
                            }

                            trocarNumeroNotaFiscalSaida(ONotafiscalsaida_trocar, pTransacao, plog);
                        }
                        catch (Exception exc_)
                        {
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarNotaFiscalSaida", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
                        }
                    }
                }
            }
            catch (Exception exc_)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarNotaFiscalSaida", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Swaps the number of one nota fiscal de saída. It runs print configuration with the
        /// emissor's CNPJ/CPF code and verification, then a transaction around
        /// fnc_troca_numeros_documentos_na_impressao that commits only when a non-zero range comes
        /// back. Each failure is logged in both logs and ends the attempt; this type has no company
        /// or branch lookup and no walk over the returned range.
        /// </summary>
        private void trocarNumeroNotaFiscalSaida(notafiscalsaida pNotafiscalsaida, Transacao pTransacao, LogIncluir plog)
        {
            string mensagem = "";

            var fn_verifica_dados = new Repositorio.DAL.Funcoes.fnc_verifica_dados_imprimirFuncao(pTransacao.getContext());
            try
            {
                // The emissor's CNPJ/CPF code is passed through, so fnc_busca_dados_imprimir
                // receives it as a quoted literal rather than NULL.
                var configImpressao = BuscarConfiguracaoImpressao(pTransacao, 12, pNotafiscalsaida.grupo, pNotafiscalsaida.empresa, pNotafiscalsaida.filial, pNotafiscalsaida.unidade, pNotafiscalsaida.diferenciadornumero, pNotafiscalsaida.serie, pNotafiscalsaida.numero, pNotafiscalsaida.cnpjcpfcodigoemissor, null, pNotafiscalsaida.codigousuario.Value);
                if (!String.IsNullOrEmpty(configImpressao.Mensagem))
                {
                    mensagem = configImpressao.Mensagem;
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroNotaFiscalSaida", mensagem, tipodocumento: 12, grupo: pNotafiscalsaida.grupo, empresa: pNotafiscalsaida.empresa, filial: pNotafiscalsaida.filial, unidade: pNotafiscalsaida.unidade, diferenciadornumero: pNotafiscalsaida.diferenciadornumero, serie: pNotafiscalsaida.serie, numero: pNotafiscalsaida.numero);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroNotaFiscalSaida", mensagem, pNotafiscalsaida.codigousuario.Value, tipodocumento: 12, grupo: pNotafiscalsaida.grupo, empresa: pNotafiscalsaida.empresa, filial: pNotafiscalsaida.filial, unidade: pNotafiscalsaida.unidade, diferenciadornumero: pNotafiscalsaida.diferenciadornumero, serie: pNotafiscalsaida.serie, numero: pNotafiscalsaida.numero);
                    return;
                }
                var oVerificacao = fn_verifica_dados.ExecuteProc("fnc_verifica_dados_imprimir"
                    , "12", pNotafiscalsaida.grupo.ToString(), pNotafiscalsaida.empresa.ToString(), pNotafiscalsaida.filial.ToString()
                    , pNotafiscalsaida.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString()
                    , configImpressao.SerieaserUtilizada.ToString(), pNotafiscalsaida.numero.ToString()
                    , String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'"), "NULL", pNotafiscalsaida.codigousuario.ToString()
                    , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString(), "'I'"
                    , configImpressao.NumeroControleFormulario.ToString(), configImpressao.NumeroInicial.ToString(), (configImpressao.FiltrarPorSituacao != null ? configImpressao.FiltrarPorSituacao.ToString() : "NULL")).FirstOrDefault();
                // A verification message ends the attempt before any transaction is begun.
                if (!String.IsNullOrEmpty(oVerificacao.mensagem))
                {
                    mensagem = oVerificacao.mensagem;
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroNotaFiscalSaida", mensagem, tipodocumento: 12, grupo: pNotafiscalsaida.grupo, empresa: pNotafiscalsaida.empresa, filial: pNotafiscalsaida.filial, unidade: pNotafiscalsaida.unidade, diferenciadornumero: pNotafiscalsaida.diferenciadornumero, serie: pNotafiscalsaida.serie, numero: pNotafiscalsaida.numero);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroNotaFiscalSaida", mensagem, pNotafiscalsaida.codigousuario.Value, tipodocumento: 12, grupo: pNotafiscalsaida.grupo, empresa: pNotafiscalsaida.empresa, filial: pNotafiscalsaida.filial, unidade: pNotafiscalsaida.unidade, diferenciadornumero: pNotafiscalsaida.diferenciadornumero, serie: pNotafiscalsaida.serie, numero: pNotafiscalsaida.numero);
                    return;
                }

                try
                {
                    // The transaction covers only the swap call and its range check.
                    pTransacao.Begin();
                    var fn_troca_numeros = new Repositorio.DAL.Funcoes.fnc_troca_numeros_documentos_na_impressaoFuncao(pTransacao.getContext());
                    var retorno = fn_troca_numeros.ExecuteProc<Repositorio.Entidades.Funcoes.fnc_troca_numeros_documentos_na_impressao>("fnc_troca_numeros_documentos_na_impressao", "12", pNotafiscalsaida.grupo.ToString(), pNotafiscalsaida.empresa.ToString()
                        , pNotafiscalsaida.filial.ToString(), pNotafiscalsaida.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString(), configImpressao.SerieaserUtilizada.ToString(), pNotafiscalsaida.numero.ToString(), String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'"), "NULL"
                        , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString(), pNotafiscalsaida.codigousuario.ToString(), configImpressao.NumeroInicial.ToString(), (configImpressao.FiltrarPorSituacao != null ? configImpressao.FiltrarPorSituacao.ToString() : "NULL")).FirstOrDefault();

                    // Zero in either bound: the swap is rolled back and reported with the document
                    // key.
                    if (retorno.numeroinicialaserretornado == 0 || retorno.numerofinalaserretornado == 0)
                    {
                        pTransacao.Rollback();
                        mensagem = String.Format("Não foi possível imprimir o documento, (tipodocumento, Grupo, Empresa, Filial, Unidade, DiferenciadorNumero, Serie, Numero) = ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}).", 12, pNotafiscalsaida.grupo, pNotafiscalsaida.empresa, pNotafiscalsaida.filial, pNotafiscalsaida.unidade, pNotafiscalsaida.diferenciadornumero, pNotafiscalsaida.serie, pNotafiscalsaida.numero);
                        plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroNotaFiscalSaida", mensagem, tipodocumento: 12, grupo: pNotafiscalsaida.grupo, empresa: pNotafiscalsaida.empresa, filial: pNotafiscalsaida.filial, unidade: pNotafiscalsaida.unidade, diferenciadornumero: pNotafiscalsaida.diferenciadornumero, serie: pNotafiscalsaida.serie, numero: pNotafiscalsaida.numero);
                        plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroNotaFiscalSaida", mensagem, pNotafiscalsaida.codigousuario.Value, tipodocumento: 12, grupo: pNotafiscalsaida.grupo, empresa: pNotafiscalsaida.empresa, filial: pNotafiscalsaida.filial, unidade: pNotafiscalsaida.unidade, diferenciadornumero: pNotafiscalsaida.diferenciadornumero, serie: pNotafiscalsaida.serie, numero: pNotafiscalsaida.numero);
                        return;
                    }

                    pTransacao.Commit();
                }
                catch (Exception exc_)
                {
                    // Exceptions during the swap roll it back before being logged.
                    pTransacao.Rollback();
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".trocarNumeroNotaFiscalSaida", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroNotaFiscalSaida", erro: exc_, pCodigoUsuario: pNotafiscalsaida.codigousuario.Value, tipodocumento: 12, grupo: pNotafiscalsaida.grupo, empresa: pNotafiscalsaida.empresa, filial: pNotafiscalsaida.filial, unidade: pNotafiscalsaida.unidade, diferenciadornumero: pNotafiscalsaida.diferenciadornumero, serie: pNotafiscalsaida.serie, numero: pNotafiscalsaida.numero);
                }
            }
            catch (Exception exc_)
            {
                // Failures before Begin land here, so there is no rollback.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".trocarNumeroNotaFiscalSaida", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroNotaFiscalSaida", erro: exc_, pCodigoUsuario: pNotafiscalsaida.codigousuario.Value, tipodocumento: 12, grupo: pNotafiscalsaida.grupo, empresa: pNotafiscalsaida.empresa, filial: pNotafiscalsaida.filial, unidade: pNotafiscalsaida.unidade, diferenciadornumero: pNotafiscalsaida.diferenciadornumero, serie: pNotafiscalsaida.serie, numero: pNotafiscalsaida.numero);
            }
        }

        /// <summary>
        /// Same as the other group variants, for nota fiscal de saída workers: finished workers are
        /// pruned, and live ones are joined on shutdown.
        /// </summary>
        private void RemoveThreadListaNotaFiscalSaida(LogIncluir plog)
        {
            try
            {
                var lstModel = ControleExecucaoThreadNotaFiscalSaida.ToList();

                foreach (var iModel in lstModel)
                {
                    if (!iModel.thrd.IsAlive)
                    {
                        if (plog != null) { plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadNotaFiscalSaida", iModel.processo, iModel.controle, tipo: "REMOVIDO"); }
                        this.ControleExecucaoThreadNotaFiscalSaida.Remove(iModel);
                        continue;
                    }

                    if (!bNonStop)
                    {
                        iModel.thrd.Join();
                        this.ControleExecucaoThreadNotaFiscalSaida.Remove(iModel);
                    }
                }
            }
            catch (Exception ex)
            {
                if (plog != null) { plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThreadNotaFiscalSaida", erro: ex, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte); }
            }
        }

        #endregion

        #region NotaFiscalServico

        /// <summary>
        /// Polling loop for notas fiscais de serviço, with the same structure as the other loops,
        /// using TipoInclusaoNotaFiscalServico and ControleExecucaoThreadNotaFiscalServico.
        /// </summary>
        private void ExecutarProcedimentoNotaFiscalServico()
        {
            try
            {
                while (bNonStop)
                {
                    using (var transacao = new Transacao())
                    {
                        var plog = new LogIncluir(enuCodigoServico.PelvivioProcessarNumeracao, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                        transacao.SetProcedureLog(plog.GravaLog);

                        //Verifica Threads Executados e libera tudo que não estane em execução
                        this.RemoveThreadListaNotaFiscalServico(plog);

                        using (var orepo = new notafiscalservicoRepositorio(transacao.getContext()))
                        {
                            // Same cutoff rule: now minus DiaAnteriorProcessarDocumento days.
                            DateTime dtFimCarregamento = System.DateTime.Now.AddDays(-ParametroSistema.DiaAnteriorProcessarDocumento);
                            var NotafiscalservicoGerar = orepo.BuscarNFSeTipoInclusaoTrocarNumero(ParametroSistema.TipoInclusaoNotaFiscalServico, dtFimCarregamento);
                            if (NotafiscalservicoGerar.Count() > 0)
                            {
                                foreach (var item in NotafiscalservicoGerar.GroupBy(x => new { x.grupo, x.empresa, x.filial, x.unidade }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filial, y.Key.unidade, listDoc = y }))
                                {
                                    string cGefu = String.Format("{0}.{1}.{2}.{3}", item.grupo, item.empresa, item.filial, item.unidade);

                                    // Worker entries here use processo "NOTAFISCALSERVICO", not
                                    // the "NFS" code of the kind-level entry.
                                    var OThreadCreate = ControleExecucaoThreadNotaFiscalServico.Where(x => x.processo == "NOTAFISCALSERVICO" && x.controle == cGefu).FirstOrDefault();
                                    if (OThreadCreate == null)
                                    {
                                        var oControleEmissao = new ControleEmissao()
                                        {
                                            processo = "NOTAFISCALSERVICO",
                                            controle = cGefu,
                                            dtexecucao = DateTime.Now,
                                            thrd = new Thread(() => ThreadNotaFiscalServico(item.grupo, item.empresa, item.filial, item.unidade, item.listDoc.ToList()))
                                        };
                                        oControleEmissao.thrd.Start();
                                        this.ControleExecucaoThreadNotaFiscalServico.Add(oControleEmissao);
                                        plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadNotaFiscalServico", oControleEmissao.processo, oControleEmissao.controle, tipo: "ADICIONADO");
                                    }
                                }
                            }
                        }
                    }

                    // Clearing processarNotaFiscalServico ends the loop after the current pass.
                    if (!ParametroSistema.processarNotaFiscalServico)
                    {
                        break;
                    }

                    if (bNonStop)
                    {
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamento, ParametroSistema.TipoIntervaloProcessamento));
                    }
                }

                // On shutdown the loop joins every live worker before ending.
                if (!bNonStop)
                {
                    this.RemoveThreadListaNotaFiscalServico(null);
                }

            }
            catch (Exception exc_)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, exc_);
            }
        }

        /// <summary>
        /// One Transacao and log per group; ProcessarNotaFiscalServico begins and ends a
        /// transaction for each note on it.
        /// </summary>
        private void ThreadNotaFiscalServico(int pGrupo, int pEmpresa, int pFilial, int pUnidade, List<notafiscalservico> pNotaFiscalServico)
        {
            try
            {
                using (var transacao = new Transacao())
                {
                    LogIncluir plog = new LogIncluir(enuCodigoServico.PelvivioProcessarNumeracao, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                    transacao.SetProcedureLog(plog.GravaLog);

                    this.ProcessarNotaFiscalServico(pGrupo, pEmpresa, pFilial, pUnidade, pNotaFiscalServico, transacao, plog);
                }
            }
            catch (Exception exc_)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, exc_);
            }
        }

        /// <summary>
        /// Same flow as ProcessarConhecimento, started from notas fiscais de serviço. For each item
        /// not yet processed, it runs fnc_cte_automatico_ratearFuncao with the NFSe type and swaps
        /// each returned CTe or NFSe row inside one per-item transaction. Here successful NFSe rows
        /// are recorded in Processado and CTe rows are not. Document logs use codigousuario, while
        /// the function receives usuarioemissor.
        /// </summary>
        public void ProcessarNotaFiscalServico(int pGrupo, int pEmpresa, int pFilial, int pUnidade, List<notafiscalservico> pNotaFiscalServico, Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                var Processado = new List<notafiscalservico>();
                foreach (notafiscalservico item in pNotaFiscalServico)
                {
                    // Skips notes already swapped as part of an earlier item's set, matched on the
                    // full seven-field key.
                    if (Processado.Exists(x => x.grupo == item.grupo
                                            && x.empresa == item.empresa
                                            && x.filial == item.filial
                                            && x.unidade == item.unidade
                                            && x.diferenciadornumero == item.diferenciadornumero
                                            && x.serie == item.serie
                                            && x.numero == item.numero
                                            ))
                    {
                        continue;
                    }

                    Boolean bRollback = false;
                    {
                        // One transaction per item, so earlier committed items are not undone by a
                        // later failure.
                        pTransacao.Begin();
                        try
                        {
                            using (var fncRateando = new fnc_cte_automatico_ratearFuncao(pTransacao.getContext()))
                            {
                                // Rows are processed in the order the function returns them,
                                // without sorting by numero.
                                foreach (var fatura in fncRateando.Executar((int)enumTipoDocumento.NFSe, item.grupo, item.empresa, item.filial, item.unidade, item.diferenciadornumero, item.serie, item.numero, item.usuarioemissor.Value))
                                {
                                    String mensagem = "";
                                    // Same erro handling as for conhecimentos: efetuarrollback
                                    // selects rollback or commit, and the set stops.
                                    if (fatura.erro)
                                    {
                                        bRollback = true;
                                        if (fatura.efetuarrollback)
                                        {
                                            pTransacao.Rollback();
                                        }
                                        else
                                        {
                                            pTransacao.Commit();
                                        }
                                        mensagem = fatura.mensagem;
                                        plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarNotaFiscalServico", mensagem, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                        plog.GravarLogDocumentoAutomatico(fatura.tipolog, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".ProcessarNotaFiscalServico", mensagem, item.codigousuario.Value, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                        break;
                                    }
                                    else
                                    {
                                        mensagem = fatura.mensagem;
                                        plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarNotaFiscalServico", mensagem, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                        if (fatura.tipodocumento == (int)enumTipoDocumento.CTe)
                                        {
                                            var orepo = new Repositorio.DAL.Repositorios.conhecimentoRepositorio(pTransacao.getContext());
                                            var oconhecimento_trocar = orepo.Find(fatura.grupo, fatura.empresa, fatura.filial, fatura.unidade, fatura.diferenciadornumero, fatura.serie, fatura.numero);
                                            // Missing conhecimento: both logs are written before
                                            // the rollback, and then the set stops.
                                            if (oconhecimento_trocar == null)
                                            {
                                                mensagem = "Não foi possível localizar o conhecimento.";
                                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarNotaFiscalServico", mensagem, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".ProcessarNotaFiscalServico", mensagem, item.codigousuario.Value, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                pTransacao.Rollback();
                                                bRollback = true;
                                                break;
                                            }

                                            var retornoTrocaNum = trocarNumeroConhecimento(oconhecimento_trocar, pTransacao, plog);
                                            // A failed conhecimento swap rolls back the whole set;
                                            // a successful one moves on to the next row without
                                            // being recorded in Processado.
                                            if (retornoTrocaNum.erro)
                                            {
                                                pTransacao.Rollback();
                                                bRollback = true;
                                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroConhecimento", retornoTrocaNum.mensagem, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroConhecimento", retornoTrocaNum.mensagem, item.codigousuario.Value, tipodocumento: (int)enumTipoDocumento.CTe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                break;
                                            }
                                        }
                                        else if (fatura.tipodocumento == (int)enumTipoDocumento.NFSe)
                                        {
                                            var orepo = new Repositorio.DAL.Repositorios.notafiscalservicoRepositorio(pTransacao.getContext());
                                            var onotafiscalservico_trocar = orepo.Find(fatura.grupo, fatura.empresa, fatura.filial, fatura.unidade, fatura.diferenciadornumero, fatura.serie, fatura.numero);
                                            // Missing nota fiscal de serviço: both logs are
                                            // written, then the set is rolled back and stops.
                                            if (onotafiscalservico_trocar == null)
                                            {
                                                mensagem = "Não foi possível localizar a nota fiscal serviço.";
                                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarNotaFiscalServico", mensagem, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroConhecimento", mensagem, item.codigousuario.Value, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                pTransacao.Rollback();
                                                bRollback = true;
                                                break;
                                            }

                                            var retornoTrocaNum = trocarNumeroNotaFiscalServico(onotafiscalservico_trocar, pTransacao, plog);
                                            // A successful swap records the note's key, so a later
                                            // item of the same set is skipped.
                                            if (!retornoTrocaNum.erro)
                                            {
                                                Processado.Add(new notafiscalservico { grupo = onotafiscalservico_trocar.grupo, empresa = onotafiscalservico_trocar.empresa, filial = onotafiscalservico_trocar.filial, unidade = onotafiscalservico_trocar.unidade, diferenciadornumero = onotafiscalservico_trocar.diferenciadornumero, serie = onotafiscalservico_trocar.serie, numero = onotafiscalservico_trocar.numero });
                                            }
                                            else
                                            {
                                                pTransacao.Rollback();
                                                bRollback = true;
                                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".trocarNumeroNotaFiscalServico", retornoTrocaNum.mensagem, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, this.ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.TrocarNumeroDefinitivo, this.ToString() + ".trocarNumeroNotaFiscalServico", retornoTrocaNum.mensagem, item.codigousuario.Value, tipodocumento: (int)enumTipoDocumento.NFSe, grupo: fatura.grupo, empresa: fatura.empresa, filial: fatura.filial, unidade: fatura.unidade, diferenciadornumero: fatura.diferenciadornumero, serie: fatura.serie, numero: fatura.numero);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Commits only when no row failed; otherwise the failing row has
                            // already resolved the transaction.
                            if (!bRollback)
                            {
                                pTransacao.Commit();
                            }
                        }
                        catch (Exception exc_)
                        {
                            // An exception anywhere in the item rolls it back, and the loop moves
                            // on to the next item.
                            pTransacao.Rollback();
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarNotaFiscalServico", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
                        }
                    }

                }
            }
            catch (Exception exc_)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarNotaFiscalServico", erro: exc_, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Swaps the number of one nota fiscal de serviço inside the caller's transaction. It runs
        /// print configuration, then verification and the swap with literal type "10", then
        /// fnc_busca_faturas_documentos for each number of the returned range. Errors are reported
        /// as in trocarNumeroConhecimento, and there is no number allocation step.
        /// </summary>
        private retornoTrocaNumero trocarNumeroNotaFiscalServico(notafiscalservico pNotafiscalservico, Transacao pTransacao, LogIncluir plog)
        {
            retornoTrocaNumero retorno = new retornoTrocaNumero();

            var fn_verifica_dados = new Repositorio.DAL.Funcoes.fnc_verifica_dados_imprimirFuncao(pTransacao.getContext());
            try
            {
                new Repositorio.DAL.Repositorios.empresa_configuracaoRepositorio(pTransacao.getContext()).Find(pNotafiscalservico.grupo, pNotafiscalservico.empresa);
                new Repositorio.DAL.Repositorios.filialRepositorio(pTransacao.getContext()).Find(pNotafiscalservico.grupo, pNotafiscalservico.empresa, pNotafiscalservico.filial);

                // No CNPJ/CPF code or date is given, so both reach the stored function as NULL;
                // codigousuario must have a value.
                var configImpressao = BuscarConfiguracaoImpressao(pTransacao, (int)enumTipoDocumento.NFSe, pNotafiscalservico.grupo, pNotafiscalservico.empresa, pNotafiscalservico.filial, pNotafiscalservico.unidade, pNotafiscalservico.diferenciadornumero, pNotafiscalservico.serie, pNotafiscalservico.numero, null, null, pNotafiscalservico.codigousuario.Value);
                if (!String.IsNullOrEmpty(configImpressao.Mensagem))
                {
                    retorno.erro = true;
                    retorno.mensagem = configImpressao.Mensagem;
                    return retorno;
                }
                var oVerificacao = fn_verifica_dados.ExecuteProc("fnc_verifica_dados_imprimir"
                    , "10", pNotafiscalservico.grupo.ToString(), pNotafiscalservico.empresa.ToString(), pNotafiscalservico.filial.ToString()
                    , pNotafiscalservico.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString()
                    , configImpressao.SerieaserUtilizada.ToString(), pNotafiscalservico.numero.ToString()
                    , String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'"), "NULL", pNotafiscalservico.codigousuario.ToString()
                    , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString(), "'I'"
                    , configImpressao.NumeroControleFormulario.ToString(), configImpressao.NumeroInicial.ToString(), (configImpressao.FiltrarPorSituacao != null ? configImpressao.FiltrarPorSituacao.ToString() : "NULL")).FirstOrDefault();
                // A verification message aborts the swap and is returned as the error.
                if (!String.IsNullOrEmpty(oVerificacao.mensagem))
                {
                    retorno.erro = true;
                    retorno.mensagem = oVerificacao.mensagem;
                    return retorno;
                }

                //altera o formulário de impressão dos documentos
                var fn_troca_numeros = new Repositorio.DAL.Funcoes.fnc_troca_numeros_documentos_na_impressaoFuncao(pTransacao.getContext());
                try
                {
                    var oretorno = fn_troca_numeros.ExecuteProc<Repositorio.Entidades.Funcoes.fnc_troca_numeros_documentos_na_impressao>("fnc_troca_numeros_documentos_na_impressao", "10", pNotafiscalservico.grupo.ToString(), pNotafiscalservico.empresa.ToString()
                        , pNotafiscalservico.filial.ToString(), pNotafiscalservico.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString(), configImpressao.SerieaserUtilizada.ToString(), pNotafiscalservico.numero.ToString(), String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'"), "NULL"
                        , configImpressao.NumeroInicialASerImpresso.ToString(), configImpressao.NumerofinalaSerImpresso.ToString(), pNotafiscalservico.codigousuario.ToString(), configImpressao.NumeroInicial.ToString(), (configImpressao.FiltrarPorSituacao != null ? configImpressao.FiltrarPorSituacao.ToString() : "NULL")).FirstOrDefault();

                    // Zero in either returned bound is reported as a failure naming the document
                    // key.
                    if (oretorno.numeroinicialaserretornado == 0 || oretorno.numerofinalaserretornado == 0)
                    {
                        retorno.erro = true;
                        retorno.mensagem = String.Format("Não foi possível imprimir o documento, (tipodocumento, Grupo, Empresa, Filial, Unidade, DiferenciadorNumero, Serie, Numero) = ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}).", 10, pNotafiscalservico.grupo, pNotafiscalservico.empresa, pNotafiscalservico.filial, pNotafiscalservico.unidade, pNotafiscalservico.diferenciadornumero, pNotafiscalservico.serie, pNotafiscalservico.numero);
                        return retorno;
                    }

                    // Inclusive walk over the returned range: a range of 7 to 7 gives a single
                    // call for number 7.
                    for (int i = oretorno.numeroinicialaserretornado; i <= oretorno.numerofinalaserretornado; i++)
                    {
                        fn_troca_numeros.ExecuteProc<Repositorio.Entidades.Funcoes.fnc_busca_faturas_documentos>("fnc_busca_faturas_documentos", pNotafiscalservico.grupo.ToString(), pNotafiscalservico.empresa.ToString(), pNotafiscalservico.filial.ToString(), pNotafiscalservico.unidade.ToString(), configImpressao.DiferenciadorNumeroaserUtilizado.ToString()
                            , configImpressao.SerieaserUtilizada.ToString(), i.ToString(), "10", (String.IsNullOrEmpty(configImpressao.CnpjCpfCodigoaserUtilizado) ? "NULL" : ("'" + configImpressao.CnpjCpfCodigoaserUtilizado.Replace("'", "''") + "'")), "NULL");
                    }
                }
                catch (Exception exc2_)
                {
                    string mensagemException = exc2_.Message == null ? "" : exc2_.Message;
                    string InnerException = exc2_.InnerException == null ? "" : exc2_.InnerException.ToString();
                    string StackTrace = exc2_.StackTrace == null ? "" : exc2_.StackTrace;
                    string Conexao = RemoverSenhaConexao(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
                    EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};" + "\r\n InnerException: {1};" + "\r\n StackTrace: {2};" + "\r\n Conexao: {3}", mensagemException, InnerException, StackTrace, Conexao), System.Diagnostics.EventLogEntryType.Error);
                    retorno.erro = true;
                    retorno.mensagem = String.Format("Message: {0}," + System.Environment.NewLine + " InnerException: {1}," + System.Environment.NewLine + " StackTrace: {2}", mensagemException, InnerException, StackTrace);
                    return retorno;
                }
            }
            catch (Exception exc_)
            {
                string mensagemException = exc_.Message == null ? "" : exc_.Message;
                string InnerException = exc_.InnerException == null ? "" : exc_.InnerException.ToString();
                string StackTrace = exc_.StackTrace == null ? "" : exc_.StackTrace;
                string Conexao = RemoverSenhaConexao(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};" + "\r\n InnerException: {1};" + "\r\n StackTrace: {2};" + "\r\n Conexao: {3}", mensagemException, InnerException, StackTrace, Conexao), System.Diagnostics.EventLogEntryType.Error);
                retorno.erro = true;
                retorno.mensagem = String.Format("Message: {0}," + System.Environment.NewLine + " InnerException: {1}," + System.Environment.NewLine + " StackTrace: {2}", mensagemException, InnerException, StackTrace);
                return retorno;
            }

            // All steps have passed when this line is reached.
            retorno.erro = false;

            return retorno;
        }

        /// <summary>
        /// Same as the other group variants, for nota fiscal de serviço workers: finished workers
        /// are pruned, and live ones are joined on shutdown.
        /// </summary>
        private void RemoveThreadListaNotaFiscalServico(LogIncluir plog)
        {
            try
            {
                var lstModel = ControleExecucaoThreadNotaFiscalServico.ToList();

                foreach (var iModel in lstModel)
                {
                    if (!iModel.thrd.IsAlive)
                    {
                        if (plog != null) { plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadNotaFiscalServico", iModel.processo, iModel.controle, tipo: "REMOVIDO"); }
                        this.ControleExecucaoThreadNotaFiscalServico.Remove(iModel);
                        continue;
                    }

                    if (!bNonStop)
                    {
                        iModel.thrd.Join();
                        this.ControleExecucaoThreadNotaFiscalServico.Remove(iModel);
                    }
                }
            }
            catch (Exception ex)
            {
                if (plog != null) { plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThreadNotaFiscalServico", erro: ex, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte); }
            }
        }

        #endregion

    }
}
