/*
 * Runs a polling service. Each call to ExecutarProcedimento loads the system parameters, or
 * reloads them after a set interval, and records the service's last execution. It then puts a
 * trailing slash on the web service root and starts one background thread for each enabled
 * routine, or for each grupo/empresa pair that routine covers. ControleExecucaoThread lists the
 * running threads, so the same routine and key are never started twice. Each worker loops while
 * bNonStop is true, with its own Transacao and LogIncluir on every pass, and sleeps a set number
 * of minutes between passes. The manifest routine sends each pending gerardocumentoautomatico row
 * to a database function, logs every message that comes back, and may then ask a PEF web service
 * for valorvalepedagio and save it on the matching afretamento.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Funcoes;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades;
using Repositorio.Entidades.Funcoes;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Services.WS.PEF;
using Repositorio.Util;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Windows;

namespace Repositorio.Services.GerarDocumentoAutomatico
{
    public partial class GerarDocumentoAutomatico
    {
        /// <summary>
        /// Windows event log name. It and the source below go to every LogIncluir and
        /// EventoWindows.GravarEvento call in this class, so all entries from the service share one
        /// log and source.
        /// </summary>
        private string EventoWindowsLog = "Pelvivio_Doc";
        private string EventoWindowsFonte = "ServicoGerarDocumentoAutomatico";

        /// <summary>
        /// Running threads, keyed by processo plus controle. An entry stays until RemoveThreadLista
        /// sees its thread is no longer alive, and while it stays IniciarThread will not start a
        /// second thread for that key. IniciarThread and RemoveThreadLista both change this plain
        /// List, so they must not run at the same time from different threads.
        /// </summary>
        private System.Collections.Generic.List<ControleEmissao> ControleExecucaoThread = new System.Collections.Generic.List<ControleEmissao>();

        /// <summary>
        /// Web service root, rebuilt on every ExecutarProcedimento so that it ends in "/". For
        /// example, a root ending in "EDI" becomes "EDI/", so the manifest routine can append the
        /// PEF path directly.
        /// </summary>
        private string cUrlWebService;

        /// <summary>
        /// Run flag read by every worker loop. While it is true the loops keep polling. Once it is
        /// false, a loop skips its sleep and exits after the current pass, and the next
        /// RemoveThreadLista call aborts or joins the threads still alive.
        /// </summary>
        public bool bNonStop = true;

        /// <summary>
        /// Loaded on the first ExecutarProcedimento call, and later reloaded in place on the same
        /// object. The workers read its flags and intervals on every pass, so a reload can switch a
        /// routine off (its loop breaks) or change how long it sleeps.
        /// </summary>
        public Maintenance.Pelvivio_Doc ParametroSistema;
        /// <summary>
        /// Time of the last load or reload of ParametroSistema; it is measured against
        /// TempoPadraoParametrosRecarregar minutes.
        /// </summary>
        private DateTime dtHoraCarregamentoParametro;

        /// <summary>
        /// One entry of ControleExecucaoThread. processo names the routine. controle tells its
        /// instances apart: it is the routine name itself, or "grupo.empresa" for routines that run
        /// per company. dtexecucao is the start time and thrd is the started thread.
        /// </summary>
        private class ControleEmissao
        {
            public string processo { get; set; }
            public string controle { get; set; }
            public DateTime dtexecucao { get; set; }
            public System.Threading.Thread thrd { get; set; }
        }

        /// <summary>
        /// Meant to be called over and over by the host. Setup runs inside one Transacao; then
        /// finished threads are pruned, then each enabled routine not already running is started. A
        /// failure while loading parameters or the URL is logged, and the thread steps still run in
        /// that same call. Any other exception ends the call and goes to the Windows event log.
        /// </summary>
        public void ExecutarProcedimento()
        {
            // Declared before the inner try, so its catch and the pruning and start calls after it
            // share this one logger.
            LogIncluir plog = null;
            try
            {
                using (var transacao = new Transacao())
                {
                    try
                    {
                        plog = new LogIncluir(enuCodigoServico.Pelvivio_Doc, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                        // Registers plog.GravaLog with the transaction as its procedure log
                        // callback.
                        transacao.SetProcedureLog(plog.GravaLog);

                        // First call: build the parameters from the database context and stamp the
                        // load time. Later calls can only reload them in place.
                        if (ParametroSistema == null)
                        {
                            ParametroSistema = new Maintenance.Pelvivio_Doc(EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                            dtHoraCarregamentoParametro = DateTime.Now;
                        }
                        else
                        {
                            // Reloads once the set minutes have passed. For example, with
                            // TempoPadraoParametrosRecarregar = 10, a load at minute 0 is
                            // refreshed by the first call at minute 10 or later; a call at minute
                            // 9 keeps the old values.
                            if ((DateTime.Now - dtHoraCarregamentoParametro) >= new TimeSpan(0, ParametroSistema.TempoPadraoParametrosRecarregar, 0))
                            {
                                ParametroSistema.CarregarParametros(transacao.getContext());
                                dtHoraCarregamentoParametro = DateTime.Now;
                            }
                        }

                        // Marks the last execution of ParametroSistema.CodigoServico through the
                        // database function, once per call after the parameters are ready.
                        new fnc_gerenciamentoservico_atualizarultimaexecucaoFuncao(transacao.getContext()).Executar(ParametroSistema.CodigoServico, null);

                        cUrlWebService = ParametroSistema.EDIWS_RaizUrl;
                        // Checks the last character. If the root already ends in "/" it stays as
                        // it is; otherwise one slash is appended. An empty root makes Substring
                        // throw, and the catch below logs it.
                        if (cUrlWebService.Substring(cUrlWebService.Length - 1, 1) != "/")
                        {
                            cUrlWebService += "/";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged and not rethrown, so the pruning and thread starts below still
                        // run in this call.
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimento_ErroCarregarParametros", ex, true, EventoWindowsLog, EventoWindowsFonte);
                    }

                    //Verifica Threads Executados e libera tudo que não estiver em execução
                    this.RemoveThreadLista(plog);

                    // Pruning runs before the starts, so a thread that has ended since the last
                    // call frees its key and is started again within this same call.
                    if (ParametroSistema.HabilitarGerarManifestoColeta)
                    {
                        // A single manifest thread for the whole service, under the fixed pair
                        // "ManifestoColeta"/"ManifestoColeta".
                        IniciarThread("ManifestoColeta", "ManifestoColeta", () => ThreadGerarManifestoApartirColeta(), plog);
                    }

                    if (ParametroSistema.HabilitarNotaFiscalEntrada)
                    {
                        // Only used to list the pairs. It is disposed after the loop, and each
                        // entry-invoice thread opens its own Transacao on every pass.
                        using (var rParametro = new manifestacaodestinatario_parametroRepositorio(transacao.getContext()))
                        {
                            // Distinct compares the anonymous type by value, so several parameter
                            // rows for the same pair start only one thread. For example, grupo 1
                            // and empresa 5 give controle "1.5".
                            foreach (var ge in rParametro.GetAll().Select(x => new { x.grupo, x.empresa }).Distinct().ToList())
                            {
                                // Each foreach iteration has its own ge variable, so every lambda,
                                // and every thread, keeps its own grupo/empresa pair.
                                IniciarThread("NotaFiscalEntrada", String.Format("{0}.{1}", ge.grupo, ge.empresa), () => ThreadNotaFiscalEntrada(ge.grupo, ge.empresa), plog);
                            }
                        }
                    }

                    if (ParametroSistema.HabilitarFilaNotaFiscalEntrada)
                    {
                        // A single thread for the entry-invoice queue, under a fixed key like the
                        // manifest thread.
                        IniciarThread("FilaNotaFiscalEntrada", "FilaNotaFiscalEntrada", () => ThreadNotaFiscalEntradaFilaEmissao(), plog);
                    }

                    if (ParametroSistema.HabilitarNFWMS)
                    {
                        using (var rFilial = new filialRepositorio(transacao.getContext()))
                        {
                            // One thread per distinct grupo/empresa among filial rows with
                            // ativoinativo == 1, keyed "grupo.empresa" under the process "NFWMS".
                            foreach (var ge in rFilial.Get(x => x.ativoinativo == 1).Select(x => new { x.grupo, x.empresa }).Distinct().ToList())
                            {
                                IniciarThread("NFWMS", String.Format("{0}.{1}", ge.grupo, ge.empresa), () => ThreadNFWMS(ge.grupo, ge.empresa), plog);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown outside the inner try land here, such as opening the
                // transaction, the repository queries or starting threads. They go to the Windows
                // event log instead of plog.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Starts pRotina only when no entry with the same processo and controle is in the list,
        /// then adds and logs the entry. Calling it again while that thread is alive does nothing.
        /// The thread is created with default settings, so it is a foreground thread and keeps the
        /// process running until its loop ends.
        /// </summary>
        private void IniciarThread(string pProcesso, string pControle, System.Threading.ThreadStart pRotina, LogIncluir plog)
        {
            if (ControleExecucaoThread.Where(x => x.processo == pProcesso && x.controle == pControle).FirstOrDefault() == null)
            {
                var controleEmissao = new ControleEmissao()
                {
                    processo = pProcesso,
                    controle = pControle,
                    dtexecucao = DateTime.Now,
                    thrd = new System.Threading.Thread(pRotina)
                };
                // Started before it is added. If Start throws, nothing goes into the list, and a
                // later ExecutarProcedimento call tries again.
                controleEmissao.thrd.Start();
                this.ControleExecucaoThread.Add(controleEmissao);
                plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", controleEmissao.processo, controleEmissao.controle, tipo: "ADICIONADO");
            }
        }

        /// <summary>
        /// Works on a ToList snapshot so entries can be removed from the live list inside the loop.
        /// Dead threads are dropped, which frees their key for IniciarThread. When bNonStop is
        /// false, each live thread is aborted if it is blocked in a sleep, wait or join, and joined
        /// otherwise; then it is removed. With the flag cleared, one call empties the list, but it
        /// may block for as long as a running pass takes.
        /// </summary>
        public void RemoveThreadLista(LogIncluir plog)
        {
            try
            {
                foreach (var iModel in ControleExecucaoThread.ToList())
                {
                    // Covers threads that ended normally or through their own catch. They are
                    // dropped and skipped, even when a stop was requested.
                    if (!iModel.thrd.IsAlive)
                    {
                        if (plog != null) { plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", iModel.processo, iModel.controle, tipo: "REMOVIDO"); }
                        this.ControleExecucaoThread.Remove(iModel);
                        continue;
                    }

                    if (!bNonStop)
                    {
                        // A thread in WaitSleepJoin is usually sleeping between passes, so it is
                        // aborted instead of waiting out its interval. A thread in a pass is
                        // joined, so the call waits until that thread ends.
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
                // Any failure here stops the pruning for this call. Entries not yet handled stay
                // in the list until the next call.
                if (plog != null) { plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThread", erro: ex, eventoWindowsLog: EventoWindowsLog, eventoWindowsFonte: EventoWindowsFonte); }
            }
        }

        /// <summary>
        /// Worker loop for manifests. Each pass opens a new Transacao and LogIncluir, handles the
        /// pending rows and disposes the transaction. The loop stops if a parameter reload switched
        /// the routine off; otherwise it sleeps TempoPadraoProcessamentoManifestoColeta minutes. An
        /// exception that escapes a pass ends the thread, and RemoveThreadLista then drops its
        /// entry so ExecutarProcedimento can start it again.
        /// </summary>
        private void ThreadGerarManifestoApartirColeta()
        {
            try
            {
                while (bNonStop)
                {
                    using (var t = new Transacao())
                    {
                        // The logger is built per pass on this pass's context, since the
                        // transaction it writes through is replaced on each iteration.
                        LogIncluir plog = new LogIncluir(enuCodigoServico.Pelvivio_Doc, EventoWindowsLog, EventoWindowsFonte, t.getContext());
                        t.SetProcedureLog(plog.GravaLog);

                        ProcessarGerarManifestoApartirColeta(t, plog);
                    }

                    // Checked only after the pass, so a routine switched off by a reload still
                    // finishes the pass it was in.
                    if (!ParametroSistema.HabilitarGerarManifestoColeta)
                        break;

                    // Checked again so a stop request made during the pass skips the sleep and the
                    // while condition ends the loop.
                    if (bNonStop)
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamentoManifestoColeta));
                }
            }
            catch (Exception erro)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, erro);
            }
        }

        /// <summary>Pedidos pendentes (situacao 1) da rotina GerarManifesto, incluídos desde DiaAnteriorGerarDocumento, em ordem.</summary>
        public void ProcessarGerarManifestoApartirColeta(Transacao pTransacao, LogIncluir plog)
        {
            // Row failures are handled inside GerarManifestoApartirColeta, so one bad row does not
            // stop the later ones. Only a failure of the query itself reaches this catch, which
            // then skips the whole batch until the next pass.
            try
            {
                using (var rGerarDocAut = new gerardocumentoautomaticoRepositorio(pTransacao.getContext()))
                {
                    // The cutoff is now minus DiaAnteriorGerarDocumento days, with the time of day
                    // kept. For example, with 3 and a pass at 14:00, a row from three days earlier
                    // at 14:00 is kept and one at 13:59 is dropped.
                    DateTime dtInclusaoFiltro = DateTime.Now.AddDays(-(ParametroSistema.DiaAnteriorGerarDocumento));

                    // ToList loads the rows before any of them are handled, so the loop runs over
                    // a fixed set even if the function changes rows in the same context.
                    var lst = rGerarDocAut.Get(x => x.rotina == (int)enuRotinaEmissaoAutomatica.GerarManifesto && x.situacao == 1 && x.dtinc >= dtInclusaoFiltro).OrderBy(x => x.sequencia).ToList();

                    foreach (gerardocumentoautomatico gerardocaut in lst)
                    {
                        // Rows share the caller's transaction and logger and are handled one after
                        // another in sequencia order.
                        GerarManifestoApartirColeta(gerardocaut, pTransacao, plog);
                    }
                }
            }
            catch (Exception err)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarGerarManifestoApartirColeta", err, true, EventoWindowsLog, EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Same loop as the manifest worker, for one grupo/empresa pair. It breaks when
        /// HabilitarNotaFiscalEntrada is switched off and sleeps TempoPadraoProcessamentoNFEntrada
        /// minutes between passes.
        /// </summary>
        private void ThreadNotaFiscalEntrada(int pGrupo, int pEmpresa)
        {
            try
            {
                while (bNonStop)
                {
                    using (var t = new Transacao())
                    {
                        LogIncluir plog = new LogIncluir(enuCodigoServico.Pelvivio_Doc, EventoWindowsLog, EventoWindowsFonte, t.getContext());
                        t.SetProcedureLog(plog.GravaLog);

                        ProcessarNotaFiscalEntrada(pGrupo, pEmpresa, t, plog);
                    }

                    // A reload that switches off entry invoices ends every per-company thread
                    // after its current pass.
                    if (!ParametroSistema.HabilitarNotaFiscalEntrada)
                        break;

                    // The sleep is skipped once bNonStop is false, so the thread ends without
                    // waiting out the interval.
                    if (bNonStop)
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamentoNFEntrada));
                }
            }
            catch (Exception erro)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, erro);
            }
        }

        /// <summary>
        /// Turns minutes into a TimeSpan for Thread.Sleep. For example, 90 gives 01:30:00 and 0
        /// gives a zero span. On any exception the error is logged and the zero TimeSpan set above
        /// is returned.
        /// </summary>
        private TimeSpan BuscaTempoPadrao(int TempoMinuto)
        {
            TimeSpan result = new TimeSpan();

            try
            {
                result = new TimeSpan(0, TempoMinuto, 0);
            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }

            return result;
        }

        private void ProcessarNFWMS(int pGrupo, int pEmpresa, Transacao pTransacao, LogIncluir plog)
        {
            throw new NotImplementedException("Processamento das notas fiscais WMS não está definido: nenhuma tabela nem função diz o que processar.");
        }

        /// <summary>
        /// Calls fnc_gerar_manifesto_apartir_coleta for one row and reads its first result row. If
        /// erro is set, the row's values and mensagem are logged against the source document.
        /// Otherwise each non-empty message field is logged against the generated manifest, and
        /// when buscarpedagioadministradora is set, valorvalepedagio is fetched for the manifest's
        /// afretamento. Every log is written twice: once to the general log and once to the
        /// automatic-document log for the row's sequencia.
        /// </summary>
        private void GerarManifestoApartirColeta(gerardocumentoautomatico gerardocaut, Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                using (var gerManU = new fnc_gerar_manifesto_apartir_coletaFuncao(pTransacao.getContext()))
                {
                    // Eleven string arguments in a fixed order. filial and unidade are sent twice,
                    // at positions three and four and at eight and nine. When agrupador is 1,
                    // diferenciadornumero, serie and numero are sent as "0"; for any other
                    // agrupador the row's values are sent.
                    fnc_gerar_manifesto_apartir_coleta retornoU = gerManU.ExecuteProc(
                        "fnc_gerar_manifesto_apartir_coleta", new string[11]
                        {
                            gerardocaut.grupo.ToString(),
                            gerardocaut.empresa.ToString(),
                            gerardocaut.filial.ToString(),
                            gerardocaut.unidade.ToString(),
                            gerardocaut.agrupador != 1 ? gerardocaut.diferenciadornumero.ToString() : "0",
                            gerardocaut.agrupador != 1 ? gerardocaut.serie.ToString() : "0",
                            gerardocaut.agrupador != 1 ?  gerardocaut.numero.ToString() : "0",
                            gerardocaut.filial.ToString(),
                            gerardocaut.unidade.ToString(),
                            gerardocaut.usuariocodigoemissor.ToString(),
                            gerardocaut.sequencia.ToString()
                        }
                    ).FirstOrDefault();

                    // erro marks a failure of the function itself. The four message fields and the
                    // toll lookup are read only when it is false.
                    if (retornoU.erro)
                    {
                        // Lists the eleven row values in the order of the call above, but always
                        // uses the row's own diferenciadornumero, serie and numero, even where "0"
                        // was sent. Both log entries carry the row's tipodocumento and keys.
                        string mensagem = string.Format("Retorno método \"fnc_gerar_manifesto_apartir_coleta\" paramêtros({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}): ",
                            gerardocaut.grupo,
                            gerardocaut.empresa,
                            gerardocaut.filial,
                            gerardocaut.unidade,
                            gerardocaut.diferenciadornumero,
                            gerardocaut.serie,
                            gerardocaut.numero,
                            gerardocaut.filial,
                            gerardocaut.unidade,
                            gerardocaut.usuariocodigoemissor,
                            gerardocaut.sequencia
                            ) + Environment.NewLine + retornoU.mensagem;
                        
                        //Logistica
                        //cte
                        plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GerarManifestoApartirColeta", mensagem, retornoU.exceptioncontext, gerardocaut.tipodocumento, gerardocaut.grupo, gerardocaut.empresa, gerardocaut.filial, gerardocaut.unidade,
                            gerardocaut.diferenciadornumero, gerardocaut.serie, gerardocaut.numero, null, null, null, gerardocaut.sequencia);
                        
                        //documento automático
                        plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, gerardocaut.sequencia, enuRotinaEmissaoAutomatica.GerarManifesto, this.ToString() + ".GerarManifestoApartirColeta", mensagem, gerardocaut.usuariocodigoemissor, gerardocaut.tipodocumento, gerardocaut.grupo, gerardocaut.empresa, gerardocaut.filial,
                            gerardocaut.unidade, gerardocaut.diferenciadornumero, gerardocaut.serie, gerardocaut.numero, null, null);
                    }
                    else
                    {
                        #region MSG ADVERTÊNCIA 

                        // The four message blocks run one after another and none depends on
                        // another, so one result can produce several log pairs. Their entries
                        // carry the manifest keys returned in retornoU and document type 23, not
                        // the row's tipodocumento and keys.
                        if (!string.IsNullOrEmpty(retornoU.mensagemadvertencia))
                        {
                            string mensagem = string.Format("Retorno mensagem de advertência manifesto método \"fnc_gerar_manifesto_apartir_coleta\" paramêtros({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}): ",
                                gerardocaut.grupo,
                                gerardocaut.empresa,
                                gerardocaut.filial,
                                gerardocaut.unidade,
                                gerardocaut.diferenciadornumero,
                                gerardocaut.serie,
                                gerardocaut.numero,
                                gerardocaut.filial,
                                gerardocaut.unidade,
                                gerardocaut.usuariocodigoemissor,
                                gerardocaut.sequencia
                                ) + Environment.NewLine + retornoU.mensagemadvertencia;

                            //Logistica
                            //manifesto
                            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GerarManifestoApartirColeta", mensagem, null, 23, retornoU.grupo, retornoU.empresa, retornoU.filial, retornoU.unidade, retornoU.diferenciadornumero, retornoU.serie, retornoU.numero, null, null, null, gerardocaut.sequencia);
                        
                            //documento automático
                            plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Advertencia, ParametroSistema.CodigoServico, gerardocaut.sequencia, enuRotinaEmissaoAutomatica.GerarManifesto, this.ToString() + ".GerarManifestoApartirColeta", mensagem, gerardocaut.usuariocodigoemissor, 23, retornoU.grupo, retornoU.empresa, retornoU.filial, retornoU.unidade, retornoU.diferenciadornumero, retornoU.serie, retornoU.numero);
                        }

                        #endregion

                        #region MSG ERRO 

                        // Written as Debug in the general log but as Erro in the
                        // automatic-document log.
                        if (!string.IsNullOrEmpty(retornoU.mensagemerro))
                        {
                            string mensagem = string.Format("Retorno mensagem de erro manifesto método \"fnc_gerar_manifesto_apartir_coleta\" paramêtros({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}): ",
                                gerardocaut.grupo,
                                gerardocaut.empresa,
                                gerardocaut.filial,
                                gerardocaut.unidade,
                                gerardocaut.diferenciadornumero,
                                gerardocaut.serie,
                                gerardocaut.numero,
                                gerardocaut.filial,
                                gerardocaut.unidade,
                                gerardocaut.usuariocodigoemissor,
                                gerardocaut.sequencia
                                ) + Environment.NewLine + retornoU.mensagemerro;

                            //Logistica
                            //manifesto
                            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GerarManifestoApartirColeta", mensagem, null, 23, retornoU.grupo, retornoU.empresa, retornoU.filial, retornoU.unidade, retornoU.diferenciadornumero, retornoU.serie, retornoU.numero, null, null, null, gerardocaut.sequencia);
                        
                            //documento automático
                            plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, gerardocaut.sequencia, enuRotinaEmissaoAutomatica.GerarManifesto, this.ToString() + ".GerarManifestoApartirColeta", mensagem, gerardocaut.usuariocodigoemissor, 23, retornoU.grupo, retornoU.empresa, retornoU.filial, retornoU.unidade, retornoU.diferenciadornumero, retornoU.serie, retornoU.numero);
                        }

                        #endregion

                        #region MSG ADVERTÊNCIA AFRETAMENTO

                        // Same layout as the warning block above, built from
                        // mensagemadvertenciaafretamento and logged at Advertencia in the
                        // automatic-document log.
                        if (!string.IsNullOrEmpty(retornoU.mensagemadvertenciaafretamento))
                        {
                            string mensagem = string.Format("Retorno mensagem de advertência afretamento método \"fnc_gerar_manifesto_apartir_coleta\" paramêtros({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}): ",
                                gerardocaut.grupo,
                                gerardocaut.empresa,
                                gerardocaut.filial,
                                gerardocaut.unidade,
                                gerardocaut.diferenciadornumero,
                                gerardocaut.serie,
                                gerardocaut.numero,
                                gerardocaut.filial,
                                gerardocaut.unidade,
                                gerardocaut.usuariocodigoemissor,
                                gerardocaut.sequencia
                                ) + Environment.NewLine + retornoU.mensagemadvertenciaafretamento;

                            //Logistica
                            //manifesto
                            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GerarManifestoApartirColeta", mensagem, null, 23, retornoU.grupo, retornoU.empresa, retornoU.filial, retornoU.unidade, retornoU.diferenciadornumero, retornoU.serie, retornoU.numero, null, null, null, gerardocaut.sequencia);
                        
                            //documento automático
                            plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Advertencia, ParametroSistema.CodigoServico, gerardocaut.sequencia, enuRotinaEmissaoAutomatica.GerarManifesto, this.ToString() + ".GerarManifestoApartirColeta", mensagem, gerardocaut.usuariocodigoemissor, 23, retornoU.grupo, retornoU.empresa, retornoU.filial, retornoU.unidade, retornoU.diferenciadornumero, retornoU.serie, retornoU.numero);
                        }

                        #endregion

                        #region MSG ERRO AFRETAMENTO

                        // Built from mensagemerroafretamento. Like mensagemerro, it is Debug in
                        // the general log and Erro in the automatic-document log.
                        if (!string.IsNullOrEmpty(retornoU.mensagemerroafretamento))
                        {
                            string mensagem = string.Format("Retorno mensagem de erro afretamento método \"fnc_gerar_manifesto_apartir_coleta\" paramêtros({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}): ",
                                gerardocaut.grupo,
                                gerardocaut.empresa,
                                gerardocaut.filial,
                                gerardocaut.unidade,
                                gerardocaut.diferenciadornumero,
                                gerardocaut.serie,
                                gerardocaut.numero,
                                gerardocaut.filial,
                                gerardocaut.unidade,
                                gerardocaut.usuariocodigoemissor,
                                gerardocaut.sequencia
                                ) + Environment.NewLine + retornoU.mensagemerroafretamento;

                            //Logistica
                            //manifesto
                            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GerarManifestoApartirColeta", mensagem, null, 23, retornoU.grupo, retornoU.empresa, retornoU.filial, retornoU.unidade, retornoU.diferenciadornumero, retornoU.serie, retornoU.numero, null, null, null, gerardocaut.sequencia);
                        
                            //documento automático
                            plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, gerardocaut.sequencia, enuRotinaEmissaoAutomatica.GerarManifesto, this.ToString() + ".GerarManifestoApartirColeta", mensagem, gerardocaut.usuariocodigoemissor, 23, retornoU.grupo, retornoU.empresa, retornoU.filial, retornoU.unidade, retornoU.diferenciadornumero, retornoU.serie, retornoU.numero);
                        }

                        #endregion

                        #region Busca Valor ValePedagio

                        // Only retornoU.erro gates this branch, so it runs even when a message
                        // block above logged an error. Failures inside it are caught by the local
                        // catch and logged against the source row, so they never reach the outer
                        // catch.
                        if (retornoU.buscarpedagioadministradora) //pode ter gerado o manifesto mas as vezes não encontrou a administradora para fazer a busca do valor do pedágio, ainda assim manda buscar
                        {
                            try
                            {
                                using (var manifestoR = new manifestoRepositorio(pTransacao.getContext()))
                                {
                                    // Finds the manifest by the seven keys returned by the
                                    // function. A null result goes to the else branch below.
                                    manifesto m = manifestoR.Find(retornoU.grupo, retornoU.empresa, retornoU.filial, retornoU.unidade, retornoU.diferenciadornumero, retornoU.serie, retornoU.numero);
                                    if (m != null)
                                    {
                                        using (var afretamentoR = new afretamentoRepositorio(pTransacao.getContext()))
                                        {
                                            // The afretamento is found through the manifest's
                                            // filialafretamento, unidadeafretamento,
                                            // diferenciadornumeroafretamento and
                                            // numeroafretamento, not through the manifest's own
                                            // filial and unidade.
                                            afretamento a = afretamentoR.Find(m.grupo, m.empresa, m.filialafretamento, m.unidadeafretamento, m.diferenciadornumeroafretamento, m.numeroafretamento);
                                            if (a != null)
                                            {
                                                using (var client = new PEF())
                                                {
                                                    // The web service address is the root from
                                                    // ExecutarProcedimento plus a fixed path, so the
                                                    // trailing slash added there is what keeps this path
                                                    // valid.
                                                    client.Url = cUrlWebService + "DrateVio/EDIWS/PEF.asmx";
                                                    // Sends the manifest's grupo, empresa, filial and
                                                    // unidade, the vehicle category from the function
                                                    // result, trajeto and codigoadministradorapef cast
                                                    // to int, and the fixed arguments 2 and "2".
                                                    var retornoValePedagio = client.BuscarValorValePedagio
                                                        (m.grupo, m.empresa, m.filial, m.unidade, retornoU.categoriaveiculoadministradora, (int)m.trajeto, 2, "2", (int)m.codigoadministradorapef);

                                                    // Only the code "0" counts as success. Any other
                                                    // code is logged with the administrator's code,
                                                    // MensagemCompleta and the row's sequencia, and the
                                                    // afretamento is left unchanged.
                                                    if (retornoValePedagio.CodigoMensagemAdministradora == "0")
                                                    {
                                                        // Converted with Convert.ToDecimal. Atualizar
                                                        // receives only the field name valorvalepedagio, and
                                                        // then SaveAll is called. A conversion or save
                                                        // failure is caught below.
                                                        a.valorvalepedagio = Convert.ToDecimal(retornoValePedagio.PedagioValor);
                                                        afretamentoR.Atualizar(a, new string[] { "valorvalepedagio" });
                                                        afretamentoR.SaveAll();
                                                    }
                                                    else
                                                    {
                                                        var mensagem = string.Format("Ocorreu um erro ao buscar o valor do vale pedágio, sequencia geração automatica: {0}, código administradora: {1}, mensagem: {2}.", gerardocaut.sequencia, retornoValePedagio.CodigoMensagemAdministradora, retornoValePedagio.MensagemCompleta);
                                                        
                                                        //manifesto
                                                        plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GerarManifestoApartirColeta", mensagem, null, 23, m.grupo, m.empresa, m.filial, m.unidade, m.diferenciadornumero, m.serie, m.numero, null, null, null, gerardocaut.sequencia);
                                                        //documento automático
                                                        plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, gerardocaut.sequencia, enuRotinaEmissaoAutomatica.GerarManifesto, this.ToString() + ".GerarManifestoApartirColeta", mensagem, gerardocaut.usuariocodigoemissor, 23, m.grupo, m.empresa, m.filial, m.unidade, m.diferenciadornumero, m.serie, m.numero);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // No afretamento for the manifest: the error is
                                                // logged against the manifest's keys and the web
                                                // service is not called.
                                                var msg = "Não foi possível encontrar o afretamento do manifesto ao buscar o valor do vale pedágio.";

                                                //manifesto
                                                plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GerarManifestoApartirColeta", msg, null, 23, m.grupo, m.empresa, m.filial, m.unidade, m.diferenciadornumero, m.serie, m.numero, null, null, null, gerardocaut.sequencia);
                                                //documento automático
                                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, gerardocaut.sequencia, enuRotinaEmissaoAutomatica.GerarManifesto, this.ToString() + ".GerarManifestoApartirColeta", msg, gerardocaut.usuariocodigoemissor, 23, m.grupo, m.empresa, m.filial, m.unidade, m.diferenciadornumero, m.serie, m.numero);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // There is no manifest to attach this to, so it is logged
                                        // against the source row's tipodocumento and keys, like
                                        // the erro branch.
                                        var mensagem = string.Format("Não foi possível encontrar o manifesto ao buscar o valor do vale pedágio. sequencia geração automatico: {0}.", gerardocaut.sequencia);
                                        
                                        //Logistica
                                        //cte
                                        plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GerarManifestoApartirColeta", mensagem, null, gerardocaut.tipodocumento, gerardocaut.grupo, gerardocaut.empresa, gerardocaut.filial, gerardocaut.unidade,
                                            gerardocaut.diferenciadornumero, gerardocaut.serie, gerardocaut.numero, null, null, null, gerardocaut.sequencia);

                                        //documento automático
                                        plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, gerardocaut.sequencia, enuRotinaEmissaoAutomatica.GerarManifesto, this.ToString() + ".GerarManifestoApartirColeta", mensagem, gerardocaut.usuariocodigoemissor, gerardocaut.tipodocumento, gerardocaut.grupo, gerardocaut.empresa, gerardocaut.filial,
                                            gerardocaut.unidade, gerardocaut.diferenciadornumero, gerardocaut.serie, gerardocaut.numero, null, null);
                                    }
                                }
                            }
                            catch (Exception ex) //não deu pau o processo de emissão
                            {
                                //Logistica
                                //cte
                                plog.GravarLog(enuTipoLog.Erro, this.ToString() + ".GerarManifestoApartirColeta", null, null, gerardocaut.tipodocumento, gerardocaut.grupo, gerardocaut.empresa, gerardocaut.filial, gerardocaut.unidade,
                                    gerardocaut.diferenciadornumero, gerardocaut.serie, gerardocaut.numero, null, null, null, gerardocaut.sequencia, ex, this.EventoWindowsLog, this.EventoWindowsFonte);

                                //documento automático
                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro,
                                    ParametroSistema.CodigoServico,
                                    gerardocaut.sequencia,
                                    enuRotinaEmissaoAutomatica.GerarManifesto,
                                    this.ToString() + ".GerarManifestoApartirColeta",
                                    ex, gerardocaut.usuariocodigoemissor,
                                    gerardocaut.tipodocumento,
                                    gerardocaut.grupo,
                                    gerardocaut.empresa,
                                    gerardocaut.filial,
                                    gerardocaut.unidade,
                                    gerardocaut.diferenciadornumero,
                                    gerardocaut.serie,
                                    gerardocaut.numero);
                            }
                        }

                        #endregion
                    }
                }
            }
            catch (Exception exManifesto)
            {
                //Logistica
                //cte
                plog.GravarLog(enuTipoLog.Erro, this.ToString() + ".GerarManifestoApartirColeta", null, null, gerardocaut.tipodocumento, gerardocaut.grupo, gerardocaut.empresa, gerardocaut.filial, gerardocaut.unidade,
                    gerardocaut.diferenciadornumero, gerardocaut.serie, gerardocaut.numero, null, null, null, gerardocaut.sequencia, exManifesto, this.EventoWindowsLog, this.EventoWindowsFonte);

                //documento automático
                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro,
                    ParametroSistema.CodigoServico,
                    gerardocaut.sequencia,
                    enuRotinaEmissaoAutomatica.GerarManifesto,
                    this.ToString() + ".GerarManifestoApartirColeta",
                    exManifesto, gerardocaut.usuariocodigoemissor,
                    gerardocaut.tipodocumento,
                    gerardocaut.grupo,
                    gerardocaut.empresa,
                    gerardocaut.filial,
                    gerardocaut.unidade,
                    gerardocaut.diferenciadornumero,
                    gerardocaut.serie,
                    gerardocaut.numero);
            }
        }
    }
}
