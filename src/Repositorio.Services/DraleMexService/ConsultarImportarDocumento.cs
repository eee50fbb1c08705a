/*
 * Starts background import and integration threads on each call and keeps at most one live thread
 * per key. Each ExecutarProcedimento call loads or periodically reloads the system parameters,
 * stamps the service's last run and prunes the shared thread list. It then starts one thread per
 * active third-party XML integration row, plus one per fixed integration whose key is not already
 * listed. ControleExecucaoThread, keyed by processo and controle, is the only state that blocks a
 * duplicate. Each ZALVETRA thread builds the dates to query, gets a session id when needed and
 * imports per date, then advances or clears the row's specific date.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Funcoes;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Services.WS.Unidocs.AutenticacaoWS;
using Repositorio.Services.WS.Unidocs.ConsultaDownloadCTe;
using Repositorio.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Repositorio.Services.DraleMexService
{
    public partial class ConsultarImportarDocumento
    {
        /// <summary>
        /// Marked ThreadStatic, so each thread has its own copy, starting as null.
        /// ProcessarImportacaoZALVETRA sets it before use, so parallel rows with different
        /// environments do not overwrite each other's URL.
        /// </summary>
        [ThreadStatic] private static string cUrlWebServiceAutenticacao;
        [ThreadStatic] private static string cUrlWebServiceConsultaDownloadCTe;
        /// <summary>
        /// Time of the last parameter load. ExecutarProcedimento compares it with
        /// TempoPadraoParametrosRecarregar to decide when to reload.
        /// </summary>
        private DateTime dtHoraCarregamentoParametro;
        /// <summary>
        /// Stays null until the first ExecutarProcedimento call builds it. Later calls only reload
        /// it, and every worker thread reads the same instance.
        /// </summary>
        public IDEEService ParametroSistema = null;
        /// <summary>
        /// One entry per started thread. A matching processo and controle pair makes
        /// ExecutarProcedimento skip starting that work again. Only RemoveThreadLista takes entries
        /// out.
        /// </summary>
        private System.Collections.Generic.List<ControleEmissao> ControleExecucaoThread = new System.Collections.Generic.List<ControleEmissao>();
        /// <summary>
        /// When false, RemoveThreadLista also stops or waits for threads that are still alive. When
        /// true, running threads stay listed and their keys are not restarted.
        /// </summary>
        public bool bNonStop = false;
        /// <summary>
        /// Event log name and source. Both are passed to every LogIncluir and to every
        /// EventoWindows.GravarEvento call in this class.
        /// </summary>
        private static string EventoWindowsLog = "Pelvivio_E";
        private static string EventoWindowsFonte = "ServiceIDEE";

        /// <summary>
        /// Bookkeeping for one started thread: the pair of processo and controle forms the key,
        /// dtexecucao records the start time, and thrd lets RemoveThreadLista check or stop the
        /// thread.
        /// </summary>
        private class ControleEmissao
        {
            public string processo { get; set; }
            public string controle { get; set; }
            public DateTime dtexecucao { get; set; }
            public Thread thrd { get; set; }
        }

        public void ExecutarProcedimento()
        {
            try
            {
                using (Transacao transacao = new Transacao())
                {
                    LogIncluir plog = null;
                    try
                    {
                        plog = new LogIncluir(enuCodigoServico.IDEEService, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                        transacao.SetProcedureLog(plog.GravaLog);

                        // Reload rule: with TempoPadraoParametrosRecarregar at 10, parameters
                        // loaded at 08:00 are reloaded by the first call at or after 08:10, and
                        // that time is stored again.
                        if (ParametroSistema == null)
                        {
                            ParametroSistema = new IDEEService(EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                   
                            this.dtHoraCarregamentoParametro = DateTime.Now;

                        }
                        else if (DateTime.Now - this.dtHoraCarregamentoParametro >= new TimeSpan(0, ParametroSistema.TempoPadraoParametrosRecarregar, 0))
                        {
                            ParametroSistema.CarregarParametros(transacao.getContext());
                            this.dtHoraCarregamentoParametro = DateTime.Now;
                        }

                        // Records this run for the service code. A failure here, or in loading the
                        // parameters, is logged and the dispatch below still goes ahead.
                        new fnc_gerenciamentoservico_atualizarultimaexecucaoFuncao(transacao.getContext()).Executar(ParametroSistema.CodigoServico);
                    }
                    catch (Exception ex)
                    {
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimento_ErroCarregarParametros", ex, true, EventoWindowsLog, EventoWindowsFonte);
                    }

                    // Pruning runs before dispatch, so keys freed by finished or stopped threads
                    // can start again in this same call. With bNonStop false, this call can block
                    // here in Join until older threads end.
                    RemoveThreadLista(plog);


                    using (integracaoxmlemitidoterceiro_xmlRepositorio xmlIntegRep = new integracaoxmlemitidoterceiro_xmlRepositorio(transacao.getContext()))
                    {
                        string sGEFU = "";
                        // Only rows with tipointegracao 2 and ativo 1 are read. ToList loads them
                        // all before any thread starts, and each foreach iteration captures its
                        // own row for its lambda.
                        foreach (integracaoxmlemitidoterceiro_xml integxmlemitxml in xmlIntegRep.Get(x => x.tipointegracao == 2 && x.ativo == 1).ToList())
                        {
                            // The row id, as a string, is the controle key. Row 15 becomes "15",
                            // so each row gets at most one listed ZALVETRA thread at a time.
                            sGEFU = string.Format("{0}", integxmlemitxml.id);
                            if (ControleExecucaoThread.Where(x => x.processo == "ZALVETRA" && x.controle == sGEFU).FirstOrDefault() == null)
                            {
                                ControleEmissao o = new ControleEmissao();

                                o.processo = "ZALVETRA";
                                o.controle = sGEFU;
                                o.dtexecucao = DateTime.Now;
                                // The thread starts before the entry is added to the list. Both
                                // steps happen on this calling thread, so no later check in this
                                // call sees the key missing.
                                o.thrd = new Thread(() => this.ThreadZALVETRA(integxmlemitxml));
                                o.thrd.Start();
                                ControleExecucaoThread.Add(o);

                                plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", o.processo, o.controle, pAdicional1: "ADICIONADO");
                            } //EXECUTAR IMPORTAR ZALVETRA
                        }
                    }

                    //MULTICTE
                    if (ControleExecucaoThread.Where(x => x.processo == "MULTICTE" && x.controle == "MULTICTE").FirstOrDefault() == null)
                    {
                        ControleEmissao o = new ControleEmissao();
                        o.processo = "MULTICTE";
                        o.controle = "MULTICTE";
                        o.dtexecucao = DateTime.Now;
                        // Uses a fixed key, so at most one MULTICTE thread is ever in the list.
                        // The zero arguments are passed through as they stand.
                        o.thrd = new Thread(() => ThreadMULTICTE(0,0,0,0));
                        o.thrd.Start();
                        ControleExecucaoThread.Add(o);

                        plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", o.processo, o.controle, pAdicional1: "ADICIONADO");
                    } //EXECUTAR IMPORTAR MULTI-CTE

                    //CTe Emitido Terceiro ACT
                    if (ControleExecucaoThread.Where(x => x.processo == "IMPORTARCTEEMITIDOTERCEIRO" && x.controle == "IMPORTARCTEEMITIDOTERCEIRO").FirstOrDefault() == null)
                    {
                        ControleEmissao o = new ControleEmissao();
                        o.processo = "IMPORTARCTEEMITIDOTERCEIRO";
                        o.controle = "IMPORTARCTEEMITIDOTERCEIRO";
                        o.dtexecucao = DateTime.Now;
                        o.thrd = new Thread(() => ThreadImportarDocumentoEletronicoEmitido(0, 0, 0, 0));
                        o.thrd.Start();
                        ControleExecucaoThread.Add(o);

                        plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", o.processo, o.controle, pAdicional1: "ADICIONADO");
                    } //EXECUTAR IMPORTAR CTE EMITIDO TERCEIRO

                //INTEGRACAO VBLOG
                 if (ParametroSistema.HabilitarIntegracaoVBLOG)
                {
                        // Started only while the parameter flag above is on. Turning the flag off
                        // does not stop a thread that is already running; RemoveThreadLista
                        // handles that thread like any other.
                        if (ControleExecucaoThread.Where(x => x.processo == "INTERGRACAOVBLOG" && x.controle == "INTERGRACAOVBLOG").FirstOrDefault() == null)
                        {
                            ControleEmissao o = new ControleEmissao();
                            o.processo = "INTERGRACAOVBLOG";
                            o.controle = "INTERGRACAOVBLOG";
                            o.dtexecucao = DateTime.Now;
                            o.thrd = new Thread(() => ThreadIntegracaoVBLOG(0, 0, 0, 0));
                            o.thrd.Start();
                            ControleExecucaoThread.Add(o);

                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", o.processo, o.controle, pAdicional1: "ADICIONADO");
                        } //EXECUTAR INTEGRACAO VBLOG
                    }
                    //INTEGRACAO Senior
                    if (ParametroSistema.HabilitarIntegracaoMedicinaSegurancaSenior)
                    {
                        if (ControleExecucaoThread.Where(x => x.processo == "INTERGRACAOSENIOR" && x.controle == "INTERGRACAOSENIOR").FirstOrDefault() == null)
                        {
                            ControleEmissao o = new ControleEmissao();
                            o.processo = "INTERGRACAOSENIOR";
                            o.controle = "INTERGRACAOSENIOR";
                            o.dtexecucao = DateTime.Now;
                            o.thrd = new Thread(() => ThreadIntegracaoMedSegSenior(0, 0, 0, 0));
                            o.thrd.Start();
                            ControleExecucaoThread.Add(o);

                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", o.processo, o.controle, pAdicional1: "ADICIONADO");
                        } //EXECUTAR INTEGRACAO SENIOR
                    }
                    // Same pattern as VBLOG and Senior: a flag gate, then a fixed key, so there is
                    // at most one thread.
                    if (ParametroSistema.HabilitarIntegracaoCYVELOR)
                    {
                        if (ControleExecucaoThread.Where(x => x.processo == "INTERGRACAOCYVELOR" && x.controle == "INTERGRACAOCYVELOR").FirstOrDefault() == null)
                        {
                            ControleEmissao o = new ControleEmissao();
                            o.processo = "INTERGRACAOCYVELOR";
                            o.controle = "INTERGRACAOCYVELOR";
                            o.dtexecucao = DateTime.Now;
                            o.thrd = new Thread(() => ThreadIntegracaoCYVELOR());
                            o.thrd.Start();
                            ControleExecucaoThread.Add(o);

                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", o.processo, o.controle, pAdicional1: "ADICIONADO");
                        } //EXECUTAR INTEGRACAO CYVELOR
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure outside the inner catches, such as in the repository query or in
                // starting a thread, ends this call. It is written only to the Windows event log.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Converts minutes to a TimeSpan. If the TimeSpan constructor throws for an out-of-range
        /// value, the error is written to the Windows event log and a zero TimeSpan is returned.
        /// </summary>
        private TimeSpan BuscaTempoPadrao(int TempoMinuto)
        {
            TimeSpan ts = new TimeSpan();
            try
            {
                ts = new TimeSpan(0, TempoMinuto, 0);
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message;
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace;
                EventoWindows.GravarEvento(EventoWindowsLog, "BuscaTempoPadrao", string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace), EventLogEntryType.Error, null);
            }
            return ts;
        }

        public void RemoveThreadLista(LogIncluir plog)
        {
            try
            {
                // Iterates over a copy so Remove can change the real list during the loop.
                foreach (ControleEmissao o in ControleExecucaoThread.ToList())
                {
                    if (!o.thrd.IsAlive)
                    {
                        if (plog != null)
                        {
                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", o.processo, o.controle, pAdicional1: "REMOVIDO");
                        }
                        ControleExecucaoThread.Remove(o);
                    }
                    else
                    {
                        // Live threads are handled by state. A thread in WaitSleepJoin is aborted
                        // and any other live thread is joined, so after this loop the list holds
                        // only entries it never reached.
                        if (!bNonStop)
                        {
                            if(o.thrd.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
                            {
                                o.thrd.Abort();
                            }
                            else
                            {
                                o.thrd.Join();
                            }
                            ControleExecucaoThread.Remove(o);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (plog != null)
                {
                    plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThread", pAdicionalException: ex, pAdicionalEventoWindowsLog: EventoWindowsLog, pAdicionalEventoWindowsFonte: EventoWindowsFonte);
                }
            }
        }

        /// <summary>
        /// Each worker opens its own Transacao and LogIncluir rather than using the dispatcher's,
        /// whose using block can end while this thread is still running.
        /// </summary>
        private void ThreadZALVETRA(integracaoxmlemitidoterceiro_xml pIntegxmlemitxml)
        {
            try
            {
                using (Transacao transacao = new Transacao())
                {
                    LogIncluir plog = new LogIncluir(enuCodigoServico.IDEEService, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                    transacao.SetProcedureLog(plog.GravaLog);

                    ProcessarImportacaoZALVETRA(pIntegxmlemitxml, transacao, plog);
                }
            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        private void ProcessarImportacaoZALVETRA(integracaoxmlemitidoterceiro_xml pIntegxmlemitxml, Transacao pTransacao, LogIncluir plog)
        {
            List<string> aDataConsulta = new List<string>();
            string cMensagemLog = "";
            try
            {
                // An ambienteemissao of 1 selects the production URLs. Any other value, including
                // 0, selects the homologation URLs.
                if (pIntegxmlemitxml.ambienteemissao == 1)
                {
                    cUrlWebServiceAutenticacao = ParametroSistema.UrlProducaoWSUnidocsAutenticacao;
                    cUrlWebServiceConsultaDownloadCTe = ParametroSistema.UrlProducaoWSUnidocsConsultaDownloadCTe;
                }
                else
                {
                    cUrlWebServiceAutenticacao = ParametroSistema.UrlHomologWSUnidocsAutenticacao;
                    cUrlWebServiceConsultaDownloadCTe = ParametroSistema.UrlHomologWSUnidocsConsultaDownloadCTe;
                }
                using (var ws = new Services.WS.Unidocs.ConsultaDownloadCTe.WsConsultaDownloadCTe())
                {
                   
                    ws.Url = cUrlWebServiceConsultaDownloadCTe;
                    ws.Timeout = ParametroSistema.TimeOutClientWebService;

                    filial filial_ObterCNPJ = null;
                    using (filialRepositorio filRep = new filialRepositorio(pTransacao.getContext()))
                    {
                        filial_ObterCNPJ = filRep.Find(pIntegxmlemitxml.grupo, pIntegxmlemitxml.empresa, pIntegxmlemitxml.filial);
                    }



                    CultureInfo culture = new CultureInfo("pt-BR");
                    // With consultardataespecifica set to 1, only the stored date is queried. If
                    // that date is missing, the run logs and returns, and the finally block leaves
                    // the row unchanged.
                    if (pIntegxmlemitxml.consultardataespecifica == 1)
                    {
                        if (!pIntegxmlemitxml.dtdataespecifica.HasValue)
                        {
                            cMensagemLog = "Data específica para importação não definida.";
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ImportarDocumentoEletronicoEmitidoZALVETRA", cMensagemLog, pAdicional2: pIntegxmlemitxml.grupo, pAdicional3: pIntegxmlemitxml.empresa, pAdicional4: pIntegxmlemitxml.filial, pAdicional9: pIntegxmlemitxml.id);
                            return;
                        }
                        aDataConsulta.Add(pIntegxmlemitxml.dtdataespecifica.Value.ToString("yyyy-MM-dd", culture));
                    }
                    else if (ParametroSistema.IntegracaoWS_BuscarDocumentoDiaAnterior)
                    {
                        // Queries today, and also yesterday while the current time is not past the
                        // parsed limit. If the parse yields today at 11:59, a run at 09:30 queries
                        // today and yesterday, and a run at 14:00 queries only today. If TryParse
                        // fails, dtLimite stays DateTime.MinValue and only today is queried.
                        DateTime dtLimite;
                        DateTime dtHoraConsulta = DateTime.Now;
                        DateTime.TryParse(DateTime.Now.ToString("dd/MM/yyyy",culture) + " 11:59 AM", culture, DateTimeStyles.None, out dtLimite);
                        aDataConsulta.Add(dtHoraConsulta.ToString("yyyy-MM-dd", culture));
                        if (dtLimite >= dtHoraConsulta)
                        {
                            dtHoraConsulta = dtHoraConsulta.AddDays(-1);
                            aDataConsulta.Add(dtHoraConsulta.ToString("yyyy-MM-dd", culture));
                        }
                    }
                    else
                    {
                        // Queries a single day. With a parsed limit of today at 02:00, a run at
                        // 01:30 queries only yesterday and a run at 03:00 queries only today. If
                        // the parse fails, the query is for today.
                        DateTime dtLimite;
                        DateTime dtHoraConsulta = DateTime.Now;
                        DateTime.TryParse(DateTime.Now.ToString("dd/MM/yyyy", culture) + " 02:00 AM", culture, DateTimeStyles.None, out dtLimite);
                        if (dtLimite >= dtHoraConsulta)
                        {
                            dtHoraConsulta = dtHoraConsulta.AddDays(-1);
                        }
                        aDataConsulta.Add(dtHoraConsulta.ToString("yyyy-MM-dd", culture));
                    }

                    // The session id is stored on the row object, so a later date in this loop
                    // reuses it. If none can be obtained, the method returns and the finally block
                    // still runs.
                    foreach(string dtAtual in aDataConsulta)
                    {
                        if (string.IsNullOrEmpty(pIntegxmlemitxml.idsessao))
                        {

                            //Autenticar no Web Service e obter o token de acesso "id sessao"
                            pIntegxmlemitxml.idsessao = BuscarIDSessao(filial_ObterCNPJ, pIntegxmlemitxml, pTransacao, plog);
                            if (string.IsNullOrEmpty(pIntegxmlemitxml.idsessao))
                            {
                                return;
                            }
                        }

                        //Importar arquivos XML do WS
                        ImportarDocumentoEletronicoEmitidoZALVETRA_Embarcador(string.Empty, dtAtual, pIntegxmlemitxml, filial_ObterCNPJ, pTransacao, plog);
                    }

                   
                }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarImportacaoZALVETRA", pAdicional2: pIntegxmlemitxml.grupo, pAdicional3: pIntegxmlemitxml.empresa, pAdicional4: pIntegxmlemitxml.filial, pAdicional9: pIntegxmlemitxml.id, pAdicionalException: ex, pAdicionalEventoWindowsLog: EventoWindowsLog, pAdicionalEventoWindowsFonte: EventoWindowsFonte);
            }
            finally
            {
                // The finally block runs after success, an exception or an early return. It
                // re-reads the row through this thread's context before changing it.
                if (pIntegxmlemitxml.consultardataespecifica == 1)
                {
                    using (integracaoxmlemitidoterceiro_xmlRepositorio rep = new integracaoxmlemitidoterceiro_xmlRepositorio(pTransacao.getContext()))
                    {
                        integracaoxmlemitidoterceiro_xml o = rep.Find(pIntegxmlemitxml.id);
                        if (o != null && o.dtdataespecifica.HasValue)
                        {
                            // Moves a past specific date forward one day per run. A date three
                            // days before today is queried and advanced on three runs; on the next
                            // run, now equal to today, the date is cleared and
                            // consultardataespecifica is set to 2.
                            if (o.dtdataespecifica.HasValue && o.dtdataespecifica.Value < DateTime.Today)
                            {
                                cMensagemLog = string.Format("Data específica incrementada: {0}.", o.dtdataespecifica.Value.AddDays(1).ToString("dd/MM/yyyy"));
                                plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarImportacaoZALVETRA", cMensagemLog, pAdicional2: pIntegxmlemitxml.grupo, pAdicional3: pIntegxmlemitxml.empresa, pAdicional4: pIntegxmlemitxml.filial, pAdicional9: pIntegxmlemitxml.id);
                                o.dtdataespecifica = o.dtdataespecifica.Value.AddDays(1);
                            }
                            else
                            {
                                cMensagemLog = "Data específica desmarcada.";
                                plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarImportacaoZALVETRA", cMensagemLog, pAdicional2: pIntegxmlemitxml.grupo, pAdicional3: pIntegxmlemitxml.empresa, pAdicional4: pIntegxmlemitxml.filial, pAdicional9: pIntegxmlemitxml.id);
                                o.consultardataespecifica = 2;
                                o.dtdataespecifica = null;
                            }

                            // Only the two changed columns are named for the update. SaveAll then
                            // writes them through this thread's transaction context.
                            rep.Atualizar(o, "consultardataespecifica", "dtdataespecifica");
                            rep.SaveAll();
                        }
                    }
                }
            }
        }

    }
}
