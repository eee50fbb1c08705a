/*
 * Runs the background work of an electronic-document service. Each call of ExecutarProcedimento
 * loads or periodically reloads the shared parameters, records the service's last run, and starts
 * one long-lived worker thread per enabled activity: lot sending and return, lot-document sync,
 * averbação, XML download, vale-pedágio, and PEF and risk-management cancellation. Most workers
 * run ThreadProcessamento, which repeats a routine with a fresh Transacao and LogIncluir on each
 * pass and sleeps between passes until bNonStop is cleared or the activity's flag turns off. Three
 * ControleEmissao lists keep the same activity, or the same grupo.empresa.filial, from being
 * started twice. Records are retried only while their attempt counter stays below
 * QtdMaximaTentativas.
 */
using DrateVio.Tools.Helpers;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net.Mail;
using Repositorio.Services;

namespace Repositorio.Services.ProcessamentoDocumentoEletronico
{
    public partial class ProcessamentoDocumentoEletronico
    {
        /// <summary>
        /// Windows event log name and source, passed to every LogIncluir and EventoWindows call so
        /// all workers write to the same log.
        /// </summary>
        private string EventoWindowsLog = "Pelvivio_E";
        private string EventoWindowsFonte = "ServicoDocumentoEletronico";

        /// <summary>
        /// Top-level worker threads, keyed by activity name in both processo and controle; read and
        /// changed by IniciarThread on the thread that calls ExecutarProcedimento.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThread = new List<ControleEmissao>();
        /// <summary>
        /// Averbação threads started by ExecutarProcedimentoAverbacao, touched only from that loop
        /// and from RemoveThreadListaAverbacao; plain List with no lock.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThreadAverbacao = new List<ControleEmissao>();
        /// <summary>
        /// Vale-pedágio threads, one per grupo.empresa.filial key in controle, managed from the
        /// ValePedagio worker.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThreadValePedagio = new List<ControleEmissao>();

        /// <summary>
        /// Web service root with a guaranteed trailing slash, set in ExecutarProcedimento and read
        /// by worker threads to build endpoint URLs.
        /// </summary>
        private string cUrlWebService;

        /// <summary>
        /// Shared stop flag; the loops check it only between passes, so a pass in progress, or a
        /// Thread.Sleep already under way, finishes before the worker notices it was cleared.
        /// </summary>
        public bool bNonStop = true;

        /// <summary>
        /// Shared by the scheduling thread and every worker; it is reloaded in place, so workers
        /// see changed flags and intervals on their next check.
        /// </summary>
        public Maintenance.Pelvivio_E ParametroSistema;
        /// <summary>
        /// Time of the last parameter load, used to decide when TempoPadraoParametrosRecarregar
        /// minutes have passed.
        /// </summary>
        private DateTime dtHoraCarregamentoParametro;

        /// <summary>
        /// One tracked thread: processo names the activity, controle is the duplicate-check key,
        /// dtexecucao is the start time, thrd is the running thread.
        /// </summary>
        private class ControleEmissao
        {
            public string processo { get; set; }
            public string controle { get; set; }
            public DateTime dtexecucao { get; set; }
            public Thread thrd { get; set; }
        }

        /// <summary>
        /// Result shape with an error flag and message; the cancellation routines' result is read
        /// through its erro field.
        /// </summary>
        private class RetornoProcedimento
        {
            public bool erro { get; set; }
            public string mensagem { get; set; }
        }

        /// <summary>
        /// Records with a counter of 0, 1 or 2 are still picked up; a record reaching 3 drops out
        /// of every query here.
        /// </summary>
        private const int QtdMaximaTentativas = 3;

        /// <summary>
        /// Called repeatedly by the host; each call loads or reloads parameters and then makes sure
        /// a worker thread exists for every enabled activity. Threads already registered are not
        /// started again.
        /// </summary>
        public void ExecutarProcedimento()
        {
            try
            {
                using (Transacao transacao = new Transacao())
                {
                    LogIncluir plog = null;
                    try
                    {
                        // The log is bound to this call's transaction and also handed to
                        // IniciarThread, which uses it only to record thread starts.
                        plog = new LogIncluir(enuCodigoServico.Pelvivio_E, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                        transacao.SetProcedureLog(plog.GravaLog);

                        // First call: build the parameters from the database. Later calls reload
                        // only after the interval; with TempoPadraoParametrosRecarregar = 10, a
                        // call made 10 or more minutes after the last load reloads them.
                        if (ParametroSistema == null)
                        {
                            ParametroSistema = new Maintenance.Pelvivio_E(EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                            dtHoraCarregamentoParametro = DateTime.Now;
                        }
                        else if ((DateTime.Now - dtHoraCarregamentoParametro) >= new TimeSpan(0, ParametroSistema.TempoPadraoParametrosRecarregar, 0))
                        {
                            // Reloads into the existing object rather than replacing it, so
                            // running workers that read ParametroSistema pick up the new values.
                            ParametroSistema.CarregarParametros(transacao.getContext());
                            dtHoraCarregamentoParametro = DateTime.Now;
                        }

                        //Atualizar a última execução do serviço windows na tabela gerenciamentoservico
                        new Repositorio.DAL.Funcoes.fnc_gerenciamentoservico_atualizarultimaexecucaoFuncao(transacao.getContext()).Executar(ParametroSistema.CodigoServico, null);

                        // Ensures the root ends in "/", so PreencherAverbacao can append
                        // "DrateVio/EDIWS/Averbacao.asmx" directly; a root that already ends in
                        // "/" is left as it is.
                        cUrlWebService = ParametroSistema.EDIWS_RaizUrl;
                        if (!cUrlWebService.EndsWith("/"))
                        {
                            cUrlWebService += "/";
                        }
                    }
                    catch (Exception ex)
                    {
                        // A load failure is logged and execution continues to the thread checks
                        // below with whatever parameters are already present.
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimento_ErroCarregarParametros", ex, true, EventoWindowsLog, EventoWindowsFonte);
                    }

                    //Verifica Threads Executados e libera tudo que não estiver em execução
                    RemoveThreadLista(plog);

                    // Each activity flag decides both whether its thread is started here and,
                    // through the lambda, whether the running loop keeps repeating after each
                    // pass.
                    if (ParametroSistema.processarLote || ParametroSistema.processarRetornoEnvioLote)
                    {
                        // The second lambda is re-evaluated after every pass, so turning both lot
                        // flags off in the reloaded parameters ends this thread after its current
                        // pass.
                        IniciarThread("LoteDocumentoEletronico", () => ThreadProcessamento(ExecutarProcedimentoLote, () => ParametroSistema.processarLote || ParametroSistema.processarRetornoEnvioLote), plog);
                    }

                    // Same pattern: the thread exits once SincronizarLoteDocumento reads false.
                    if (ParametroSistema.SincronizarLoteDocumento)
                    {
                        IniciarThread("SincronizarLoteDocumento", () => ThreadProcessamento(ExecutarProcedimentoSincronizarLoteDocumento, () => ParametroSistema.SincronizarLoteDocumento), plog);
                    }

                    // Averbação runs its own loop instead of ThreadProcessamento; that loop stops
                    // only when all five averbação flags are false.
                    if (ParametroSistema.processarAverbacaoCTe || ParametroSistema.processarAverbacaoNFS || ParametroSistema.processarAverbacaoMDFe || ParametroSistema.processarAverbacaoColeta || ParametroSistema.processarAverbacaoRecibo)
                    {
                        IniciarThread("Averbacao", ExecutarProcedimentoAverbacao, plog);
                    }

                    if (ParametroSistema.DownloadXMLChaveAcesso)
                    {
                        IniciarThread("DownloadXML", ThreadDownloadXML, plog);
                    }

                    if (ParametroSistema.processarValePedagio)
                    {
                        IniciarThread("ValePedagio", () => ThreadProcessamento(ExecutarProcedimentoValePedagio, () => ParametroSistema.processarValePedagio), plog);
                    }

                    if (ParametroSistema.processarCancelamentoPEF)
                    {
                        IniciarThread("CancelamentoPEF", () => ThreadProcessamento(ExecutarProcedimentoCancelamentoPEF, () => ParametroSistema.processarCancelamentoPEF), plog);
                    }

                    if (ParametroSistema.processarCancelamentoGerenciamentoRisco)
                    {
                        IniciarThread("CancelamentoGerenciamentoRisco", () => ThreadProcessamento(ExecutarProcedimentoCancelamentoGerenciamentoRisco, () => ParametroSistema.processarCancelamentoGerenciamentoRisco), plog);
                    }
                }
            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Starts pRotina on a new thread only if no entry for pProcesso exists yet. A finished
        /// thread therefore blocks a restart until its entry leaves ControleExecucaoThread.
        /// </summary>
        private void IniciarThread(string pProcesso, ThreadStart pRotina, LogIncluir plog)
        {
            // Duplicates are detected by name alone, not by whether the thread is alive.
            if (ControleExecucaoThread.Where(x => x.processo == pProcesso && x.controle == pProcesso).FirstOrDefault() == null)
            {
                var controle = new ControleEmissao();
                controle.processo = pProcesso;
                controle.controle = pProcesso;
                controle.dtexecucao = DateTime.Now;
                controle.thrd = new Thread(pRotina);
                // The thread is started before it is added; the list is only bookkeeping, and the
                // routine does not read it.
                controle.thrd.Start();
                ControleExecucaoThread.Add(controle);
                plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
            }
        }

        /// <summary>Laço de uma rotina (como ThreadDownloadXML): executa, e enquanto o parâmetro a habilitar espera o intervalo e repete.</summary>
        private void ThreadProcessamento(Action<Transacao, LogIncluir> pRotina, Func<bool> pHabilitado)
        {
            try
            {
                // Each pass gets a new Transacao and LogIncluir, so a pass never reuses a context
                // disposed at the end of the previous one.
                while (bNonStop)
                {
                    using (Transacao trans = new Transacao())
                    {
                        LogIncluir log = new LogIncluir(enuCodigoServico.Pelvivio_E, EventoWindowsLog, EventoWindowsFonte, trans.getContext());
                        trans.SetProcedureLog(log.GravaLog);

                        // The transaction is disposed as soon as pRotina returns; any work pRotina
                        // hands to other threads must open its own Transacao.
                        pRotina(trans, log);
                    }

                    // The enable flag is checked after the pass, so a disabled activity still runs
                    // once more. Sleep is skipped when stopping so shutdown is not delayed by a
                    // full interval.
                    if (!pHabilitado())
                        break;
                    else if (bNonStop)
                        Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamento, ParametroSistema.TipoIntervaloProcessamento));
                }
            }
            catch (Exception ex)
            {
                // An exception from any pass leaves the while loop, so the thread ends after
                // writing the Windows event; another start depends on its entry leaving
                // ControleExecucaoThread.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Looks up the configuration by grupo and empresa. When it is missing, writes an error
        /// naming pRotina and returns null; every caller treats null as "skip this work".
        /// </summary>
        private empresa_configuracao BuscarEmpresaConfiguracao(int pGrupo, int pEmpresa, string pRotina, Transacao pTransacao, LogIncluir plog)
        {
            var empresaConfiguracao = new empresa_configuracaoRepositorio(pTransacao.getContext()).Find(pGrupo, pEmpresa);
            if (empresaConfiguracao == null)
            {
                string mensagem = string.Format("Grupo: {0}, Empresa: {1} não possui configuração definida.", pGrupo, pEmpresa);
                plog.GravarLog(enuTipoLog.Error, ToString() + "." + pRotina, mensagem, null, null, pGrupo, pEmpresa, null, null, null, null, null, null, null);
            }
            return empresaConfiguracao;
        }

        /// <summary>Lotes a enviar (situação 1; MDF-e só sem anterior em aberto) e lotes enviados aguardando o retorno (situação 2), até o limite de tentativas.</summary>
        private void ExecutarProcedimentoLote(Transacao pTransacao, LogIncluir plog)
        {
            // The query result is materialized before the repository is disposed, so the loop
            // below works on a fixed snapshot.
            List<documentoeletronicolote> lstLote;
            using (documentoeletronicoloteRepositorio repLote = new documentoeletronicoloteRepositorio(pTransacao.getContext()))
            {
                // Situação 1 lots are taken only when processarLote is on, situação 2 only when
                // processarRetornoEnvioLote is on. Lots are processed in numerolote order.
                lstLote = repLote.Get(x => x.qtdtentativatransmissao < QtdMaximaTentativas
                                        && ((ParametroSistema.processarLote && x.situacao == 1) || (ParametroSistema.processarRetornoEnvioLote && x.situacao == 2)))
                                 .OrderBy(x => x.numerolote).ToList();
            }

            foreach (documentoeletronicolote docEleLote in lstLote)
            {
                try
                {
                    // Situação 1 means sending. For MDF-e, a false result from
                    // EncerrarMDFeAnteriorEmAberto skips the lot for this pass without touching
                    // its attempt counter here, so it is tried again on the next pass.
                    if (docEleLote.situacao == 1)
                    {
                        if (docEleLote.tipodocumento == (int)enumTipoDocumento.MDFe && !EncerrarMDFeAnteriorEmAberto(docEleLote, pTransacao, plog))
                        {
                            continue;
                        }
                        processarLote(docEleLote, pTransacao, plog);
                    }
                    else
                    {
                        // Situação 2 needs the company configuration to ask for the return;
                        // without it the lot is skipped and only the configuration error is
                        // logged.
                        var empresaConfiguracao = BuscarEmpresaConfiguracao(docEleLote.grupo, docEleLote.empresa, "ExecutarProcedimentoLote", pTransacao, plog);
                        if (empresaConfiguracao != null)
                        {
                            processarRetornoEnvioLote(docEleLote, empresaConfiguracao, pTransacao, plog);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one lot is logged with that lot's keys, and the loop goes on to
                    // the next lot.
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoLote", null, null, 158, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, null, docEleLote.tipodocumento, docEleLote.numerolote, docEleLote.uf, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
                }
            }
        }

        /// <summary>Documentos de lote enviados que ainda aguardam a situação final (situação 2), até o limite de tentativas.</summary>
        private void ExecutarProcedimentoSincronizarLoteDocumento(Transacao pTransacao, LogIncluir plog)
        {
            List<documentoeletronicolote_documento> lstDocumento;
            using (documentoeletronicolote_documentoRepositorio repDocumento = new documentoeletronicolote_documentoRepositorio(pTransacao.getContext()))
            {
                // Only documents still at situação 2 with fewer than QtdMaximaTentativas attempts
                // are synchronized.
                lstDocumento = repDocumento.Get(x => x.situacao == 2 && x.qtdtentativatransmissao < QtdMaximaTentativas).ToList();
            }

            // Grouping by grupo and empresa looks up the configuration once per company. For
            // example, five documents from two companies cause two lookups, and a missing
            // configuration skips all of that company's documents with a single log entry.
            foreach (var item in lstDocumento.GroupBy(x => new { x.grupo, x.empresa }))
            {
                var empresaConfiguracao = BuscarEmpresaConfiguracao(item.Key.grupo, item.Key.empresa, "ExecutarProcedimentoSincronizarLoteDocumento", pTransacao, plog);
                if (empresaConfiguracao != null)
                {
                    foreach (documentoeletronicolote_documento docEleLoteDoc in item)
                    {
                        SincronizarLoteDocumento(docEleLoteDoc, empresaConfiguracao, pTransacao, plog);
                    }
                }
            }
        }

        /// <summary>Vales-pedágio pendentes (situação 1): uma thread por grupo.empresa.filial.</summary>
        private void ExecutarProcedimentoValePedagio(Transacao pTransacao, LogIncluir plog)
        {
            //verifica threads em execução
            RemoveThreadListaValePedagio(plog);

            // Snapshot of pending vouchers in sequencia order, taken before the repository is
            // disposed.
            List<gerardocumentoautomatico_valepedagio> lstValePedagio;
            using (gerardocumentoautomatico_valepedagioRepositorio repValePedagio = new gerardocumentoautomatico_valepedagioRepositorio(pTransacao.getContext()))
            {
                lstValePedagio = repValePedagio.Get(x => x.situacao == 1 && x.tentativatransmitir < QtdMaximaTentativas).OrderBy(x => x.sequencia).ToList();
            }

            // Each grupo.empresa.filial gets its own thread, so different branches are processed
            // in parallel while one branch's vouchers stay together.
            foreach (var item in lstValePedagio.GroupBy(x => new { x.grupo, x.empresa, x.filial }))
            {
                // Key used in the thread list; grupo 1, empresa 2, filial 3 gives "1.2.3".
                string cGefu = String.Format("{0}.{1}.{2}", item.Key.grupo, item.Key.empresa, item.Key.filial);
                // A branch whose key is still in the list is skipped this pass; its pending
                // vouchers are read again on the next pass.
                if (ControleExecucaoThreadValePedagio.Where(x => x.controle == cGefu).FirstOrDefault() == null)
                {
                    // The group is copied to a list here so the thread gets its own fixed set of
                    // vouchers.
                    var lstItem = item.ToList();
                    var controle = new ControleEmissao();
                    controle.processo = "ValePedagio";
                    controle.controle = cGefu;
                    controle.dtexecucao = DateTime.Now;
                    controle.thrd = new Thread(delegate ()
                    {
                        // The voucher thread opens its own Transacao because the caller's
                        // transaction is disposed when this pass returns, possibly while the
                        // thread is still running.
                        using (Transacao transacao = new Transacao())
                        {
                            var logIncluir = new LogIncluir(enuCodigoServico.Pelvivio_E, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                            transacao.SetProcedureLog(logIncluir.GravaLog);
                            ProcessarValePedagio(item.Key.grupo, item.Key.empresa, item.Key.filial, lstItem, transacao, logIncluir);
                        }
                    });
                    controle.thrd.Start();
                    ControleExecucaoThreadValePedagio.Add(controle);
                    plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadValePedagio", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                }
            }
        }

        /// <summary>PEF marcados para cancelar (cancelarautomaticamente 1): cancelado 2, erro 3.</summary>
        private void ExecutarProcedimentoCancelamentoPEF(Transacao pTransacao, LogIncluir plog)
        {
            // Iteration runs over a ToList copy, so updating and saving each record does not
            // disturb the enumeration.
            using (pagamentoeletronicofreteRepositorio repPEF = new pagamentoeletronicofreteRepositorio(pTransacao.getContext()))
            {
                foreach (pagamentoeletronicofrete pef in repPEF.Get(x => x.cancelarautomaticamente == 1).ToList())
                {
                    var empresaConfiguracao = BuscarEmpresaConfiguracao(pef.grupo, pef.empresa, "ExecutarProcedimentoCancelamentoPEF", pTransacao, plog);
                    // A missing configuration counts as an error, and the short-circuit means
                    // processarCancelamentoPEF is not called in that case.
                    bool erro = empresaConfiguracao == null
                        || processarCancelamentoPEF(empresaConfiguracao, pef.grupo, pef.empresa, pef.sequencia, pef.administradorapef, pef.justificativacancelamento, pTransacao, plog).erro;

                    // Moving the record off 1 means it is not selected again, so a failed
                    // cancellation is not retried automatically; it keeps status 3.
                    pef.cancelarautomaticamente = erro ? 3 : 2;
                    repPEF.Atualizar(pef, "cancelarautomaticamente");
                    // Saved per record, so outcomes already written persist even if a later record
                    // throws.
                    repPEF.SaveAll();
                }
            }
        }

        /// <summary>Gerenciamentos de risco marcados para cancelar (cancelarautomaticamente 1): cancelado 2, erro 3.</summary>
        private void ExecutarProcedimentoCancelamentoGerenciamentoRisco(Transacao pTransacao, LogIncluir plog)
        {
            using (gerenciamentoriscoRepositorio repGR = new gerenciamentoriscoRepositorio(pTransacao.getContext()))
            {
                foreach (gerenciamentorisco gr in repGR.Get(x => x.cancelarautomaticamente == 1).ToList())
                {
                    // A null origin group or company is looked up as 0.
                    var empresaConfiguracao = BuscarEmpresaConfiguracao(gr.grupodocumentoorigem ?? 0, gr.empresadocumentoorigem ?? 0, "ExecutarProcedimentoCancelamentoGerenciamentoRisco", pTransacao, plog);
                    bool erro = empresaConfiguracao == null
                        || processarCancelamentoGerenciamentoRisco(empresaConfiguracao, gr.sequencia, gr.justificativacancelamento, pTransacao, plog).erro;

                    // Same status rule as the PEF cancellation: 2 when cancelled, 3 on error, and
                    // either way the record leaves the 1 queue.
                    gr.cancelarautomaticamente = erro ? 3 : 2;
                    repGR.Atualizar(gr, "cancelarautomaticamente");
                    repGR.SaveAll();
                }
            }
        }

        /// <summary>Averba os documentos do grupo.empresa.filial (Averbacao.AverbarDocumento); um retorno com erro é registrado e conta a tentativa da averbação.</summary>
        private void PreencherAverbacao(int pGrupo, int pEmpresa, int pFilialDocumento, List<long> pSequencias)
        {
            // Runs on its own averbação thread, so it opens its own Transacao and log.
            try
            {
                using (Transacao transacao = new Transacao())
                {
                    var logIncluir = new LogIncluir(enuCodigoServico.Pelvivio_E, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                    transacao.SetProcedureLog(logIncluir.GravaLog);

                    var empresaConfiguracao = BuscarEmpresaConfiguracao(pGrupo, pEmpresa, "PreencherAverbacao", transacao, logIncluir);
                    if (empresaConfiguracao == null)
                    {
                        return;
                    }

                    // One client instance is reused for every sequence in the group.
                    Averbacao.Averbacao WsAverbacao = new Averbacao.Averbacao();
                    using (averbacaoseguroRepositorio repAverbacaoseguro = new averbacaoseguroRepositorio(transacao.getContext()))
                    {
                        foreach (long sequencia in pSequencias)
                        {
                            // Each document is sent separately with the company's access key. The
                            // URL relies on cUrlWebService already ending in "/".
                            Averbacao.Averbacao.retornoaverbardocumento ret = WsAverbacao.AverbarDocumento(cUrlWebService + "DrateVio/EDIWS/Averbacao.asmx", empresaConfiguracao.chaveacessowebservicedocumentoeletronico, pGrupo, pEmpresa, sequencia);
                            // gravarlog marks a return worth logging; only such a return logs and
                            // increments the document's qtdtentativatransmissao, which stops it
                            // being selected once it reaches QtdMaximaTentativas.
                            if (ret.gravarlog)
                            {
                                logIncluir.GravarLog(ret.tipolog, ret.rotina, ret.mensagem, null, null, pGrupo, pEmpresa, pFilialDocumento, null, null, null, sequencia);

                                averbacaoseguro averbacao = repAverbacaoseguro.Find(pGrupo, pEmpresa, sequencia);
                                if (averbacao != null)
                                {
                                    // The increment is saved at once for each document, so counts
                                    // already written survive a later exception.
                                    averbacao.qtdtentativatransmissao += 1;
                                    repAverbacaoseguro.Atualizar(averbacao, "qtdtentativatransmissao");
                                    repAverbacaoseguro.SaveAll();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop over the group's sequences; the remaining ones are
                // selected again on a later averbação pass.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>Predicado da lista de averbação: um controle cuja thread ainda executa impede que outra seja iniciada.</summary>
        private bool ControleEmExecucao(ControleEmissao pControle)
        {
            // Used as Where(ControleEmExecucao).FirstOrDefault() == null, which checks every entry
            // regardless of its key. A new averbação thread therefore starts only when no
            // averbação thread at all is alive, so only one runs at a time.
            return pControle.thrd != null && pControle.thrd.IsAlive;
        }

        /// <summary>
        /// Drops finished averbação threads from the list. When bNonStop is false, it also waits
        /// for live ones to end, so a shutdown call blocks until each averbação thread finishes.
        /// </summary>
        private void RemoveThreadListaAverbacao(LogIncluir plog)
        {
            try
            {
                // Iterates a copy so Remove inside the loop does not break the enumeration.
                foreach (ControleEmissao ctl in ControleExecucaoThreadAverbacao.ToList())
                {
                    if (ctl.thrd.IsAlive == false)
                    {
                        // plog is null when called at shutdown from ExecutarProcedimentoAverbacao,
                        // so logging is skipped then.
                        if (plog != null)
                        {
                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", ctl.processo, ctl.controle, null, null, null, null, null, null, null, null, "REMOVIDO");
                        }
                        ControleExecucaoThreadAverbacao.Remove(ctl);
                    }
                    else if (!bNonStop)
                    {
                        // Join blocks this thread until the averbação thread ends.
                        ctl.thrd.Join();
                        ControleExecucaoThreadAverbacao.Remove(ctl);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed when no log is available.
                if (plog != null)
                {
                    plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThreadAverbacao", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
                }
            }
        }

        /// <summary>
        /// Conta as tentativas com erro do lote ou do documento (qtdtentativatransmissao); um processamento sem erro a mantém.
        /// Ao chegar ao limite (3, como nas averbações e nos vales-pedágio) o lote ou documento não é mais processado.
        /// </summary>
        private void RegistraQtdDeTentativas(bool pErro, Transacao pTransacao, LogIncluir plog, documentoeletronicolote pDocumentoEletronicoLote, documentoeletronicolote_documento pDocumentoEletronicoLoteDocumento = null)
        {
            // Either argument may be null, and both may be handled in one call.
            try
            {
                if (pDocumentoEletronicoLote != null)
                {
                    using (documentoeletronicoloteRepositorio repLote = new documentoeletronicoloteRepositorio(pTransacao.getContext()))
                    {
                        // Re-reads the lot by its full key through this transaction's context and
                        // updates that copy rather than the object passed in.
                        var lote = repLote.Find(pDocumentoEletronicoLote.grupo, pDocumentoEletronicoLote.empresa, pDocumentoEletronicoLote.uf, pDocumentoEletronicoLote.tipodocumento, pDocumentoEletronicoLote.numerolote);
                        // Only an error increments the counter. A counter of 2 becomes 3, reaches
                        // QtdMaximaTentativas, logs the warning, and the lot drops out of
                        // ExecutarProcedimentoLote's query.
                        if (lote != null && pErro)
                        {
                            lote.qtdtentativatransmissao = lote.qtdtentativatransmissao + 1;
                            repLote.Atualizar(lote, "qtdtentativatransmissao");
                            repLote.SaveAll();
                            if (lote.qtdtentativatransmissao >= QtdMaximaTentativas)
                            {
                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".RegistraQtdDeTentativas", string.Format("Lote {0} atingiu o limite de {1} tentativas e não será mais processado.", lote.numerolote, QtdMaximaTentativas), null, 158, lote.grupo, lote.empresa, lote.filial, lote.unidade, null, lote.tipodocumento, lote.numerolote, lote.uf, null);
                            }
                        }
                    }
                }

                if (pDocumentoEletronicoLoteDocumento != null)
                {
                    using (documentoeletronicolote_documentoRepositorio repDocumento = new documentoeletronicolote_documentoRepositorio(pTransacao.getContext()))
                    {
                        // The document key adds chaveacesso to the lot key.
                        var documento = repDocumento.Find(pDocumentoEletronicoLoteDocumento.grupo, pDocumentoEletronicoLoteDocumento.empresa, pDocumentoEletronicoLoteDocumento.uf, pDocumentoEletronicoLoteDocumento.tipodocumento, pDocumentoEletronicoLoteDocumento.numerolote, pDocumentoEletronicoLoteDocumento.chaveacesso);
                        if (documento != null && pErro)
                        {
                            documento.qtdtentativatransmissao = documento.qtdtentativatransmissao + 1;
                            repDocumento.Atualizar(documento, "qtdtentativatransmissao");
                            repDocumento.SaveAll();
                            if (documento.qtdtentativatransmissao >= QtdMaximaTentativas)
                            {
                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".RegistraQtdDeTentativas", string.Format("Documento {0} atingiu o limite de {1} tentativas e não será mais processado.", documento.chaveacesso, QtdMaximaTentativas), null, documento.tipodocumento, documento.grupo, documento.empresa, documento.filialdocumento, documento.unidadedocumento, documento.diferenciadornumerodocumento, documento.seriedocumento, documento.numerosequenciadocumento, documento.cnpjcpfcodigoemissordocumento);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the caller continues without an updated counter.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".RegistraQtdDeTentativas", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Long-lived averbação loop started directly by ExecutarProcedimento. Each pass selects
        /// pending averbacaoseguro rows per enabled document type, groups them by
        /// grupo.empresa.filialdocumento and hands a group to a PreencherAverbacao thread. Groups
        /// not started in this pass are found again on the next pass.
        /// </summary>
        private void ExecutarProcedimentoAverbacao()
        {

            // Holds the key of the group being considered; threads capture item, not this
            // variable.
            string cGefu = "";

            try
            {

                while (bNonStop)
                {

                    // A fresh transaction per pass; the averbação threads started below open their
                    // own.
                    using (Transacao transacao = new Transacao())
                    {
                        var logIncluir = new LogIncluir(pCodigoServico: enuCodigoServico.Pelvivio_E, pEventoWindowsLog: this.EventoWindowsLog, pEventoWindowsFonte: this.EventoWindowsFonte, pContexto: transacao.getContext());
                        transacao.SetProcedureLog(logIncluir.GravaLog);

                        //verifica queries em execução
                        RemoveThreadListaAverbacao(logIncluir);

                        using (averbacaoseguroRepositorio repAverbacaoseguro = new averbacaoseguroRepositorio(transacao.getContext()))
                        {

                            List<string> lstReprocessar = null;
                            using (averbacaoseguro_listaerroRepositorio repListaErro = new averbacaoseguro_listaerroRepositorio(transacao.getContext()))
                            {
                                // Error codes flagged for reprocessing; only whether the list is
                                // empty is used, to decide which situações are selected.
                                lstReprocessar = repListaErro.Get(x => x.servicoreprocessarerro == 1).Select(x => x.codigoerroadministradora).ToList();
                            }

                            // para opção de reprocessamento        
                            int[] situacaoAverbar = new int[] { 1, 3 }; //A-emitir , R-reprocessar
                            // With no flagged error code, situação 3 rows are left alone and only
                            // situação 1 is averbada.
                            if (lstReprocessar.Count() == 0)
                            {
                                // para opção default            
                                situacaoAverbar = new int[] { 1 }; // A-emitir  
                            }

                            DateTime dtInclusaoFiltro = DateTime.Now;
                            // Only rows included within the last DiaAnteriorProcessarDocumento
                            // days qualify; with 7, a row included 8 days ago is never selected.
                            dtInclusaoFiltro = dtInclusaoFiltro.AddDays(-(ParametroSistema.DiaAnteriorProcessarDocumento));

                            #region CTe
                            if (ParametroSistema.processarAverbacaoCTe == true)
                            {
                                // CT-e is limited to the first 5 rows by sequencia per pass, so a
                                // backlog is worked through five at a time. The other types have
                                // no such limit.
                                List<averbacaoseguro> lstAverbarCte = repAverbacaoseguro
                                   .Get(x =>
                                   (
                                      (x.tipodocumento == (int)enumTipoDocumento.CTe)
                                      && (x.dtinc >= dtInclusaoFiltro)
                                      && (x.qtdtentativatransmissao < QtdMaximaTentativas)
                                      && (situacaoAverbar.Contains(x.situacao))
                                   )
                                   )
                                   .OrderBy(x => x.sequencia).Take(5).ToList();

                                if (lstAverbarCte.Count() > 0)
                                {
                                    // Groups the selected rows so each thread gets one
                                    // grupo.empresa.filialdocumento and its list of sequencia
                                    // values.
                                    var groupedAverbarCte = lstAverbarCte.GroupBy(x => new { x.grupo, x.empresa, x.filialdocumento }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filialdocumento, Element = y });
                                    foreach (var item in groupedAverbarCte)
                                    {
                                        cGefu = String.Format("{0}.{1}.{2}", item.grupo, item.empresa, item.filialdocumento);
                                        // True only when no averbação thread is alive. Usually
                                        // only the first group of a pass starts; the rest wait for
                                        // later passes once that thread has finished.
                                        if (ControleExecucaoThreadAverbacao.Where(ControleEmExecucao).FirstOrDefault() == null)
                                        {
                                            var controle = new ControleEmissao();
                                            controle.processo = "AverbacaoCTE";
                                            controle.controle = cGefu;
                                            controle.dtexecucao = DateTime.Now;
                                            // The thread runs PreencherAverbacao with its own
                                            // Transacao, independent of this pass's transaction.
                                            controle.thrd = new Thread(delegate ()
                                            {
                                                PreencherAverbacao(item.grupo, item.empresa, item.filialdocumento, item.Element.Select(x => x.sequencia).ToList());
                                            });
                                            controle.thrd.Start();
                                            ControleExecucaoThreadAverbacao.Add(controle);
                                            logIncluir.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                                        }
                                    }
                                }
                            }
                            #endregion
                            #region NFSe
                            if (ParametroSistema.processarAverbacaoNFS == true)
                            {
                                // NFS-e, MDF-e, Coleta and Recibo follow the CT-e steps with their
                                // own document type and processo name, and without the five-row
                                // limit.
                                List<averbacaoseguro> lstAverbarNFS = repAverbacaoseguro
                                    .Get(x =>
                                    (
                                           (x.tipodocumento == (int)enumTipoDocumento.NFSe)

                                           && (x.dtinc >= dtInclusaoFiltro)
                                           && (x.qtdtentativatransmissao < QtdMaximaTentativas)
                                           && (situacaoAverbar.Contains(x.situacao))

                                    )
                                    )
                                    .OrderBy(x => x.sequencia).ToList();

                                if (lstAverbarNFS.Count() > 0)
                                {
                                    var groupedAverbarNFS = lstAverbarNFS.GroupBy(x => new { x.grupo, x.empresa, x.filialdocumento }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filialdocumento, Element = y });
                                    foreach (var item in groupedAverbarNFS)
                                    {
                                        cGefu = String.Format("{0}.{1}.{2}", item.grupo, item.empresa, item.filialdocumento);
                                        // Same single-thread check, so a live thread of any
                                        // averbação type blocks a new NFS-e thread.
                                        if (ControleExecucaoThreadAverbacao.Where(ControleEmExecucao).FirstOrDefault() == null)
                                        {
                                            var controle = new ControleEmissao();
                                            controle.processo = "AverbacaoNFS";
                                            controle.controle = cGefu;
                                            controle.dtexecucao = DateTime.Now;
                                            controle.thrd = new Thread(delegate ()
                                            {
                                                PreencherAverbacao(item.grupo, item.empresa, item.filialdocumento, item.Element.Select(x => x.sequencia).ToList());
                                            });
                                            controle.thrd.Start();
                                            ControleExecucaoThreadAverbacao.Add(controle);
                                            logIncluir.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                                        }
                                    }
                                }
                            }

                            #endregion
                            #region MDFe
                            if (ParametroSistema.processarAverbacaoMDFe == true)
                            {
                                // MDF-e rows use the same date, attempt and situação filters.
                                List<averbacaoseguro> lstAverbarMDF = repAverbacaoseguro
                                    .Get(x => x.tipodocumento == (int)enumTipoDocumento.MDFe
                                           && (x.dtinc >= dtInclusaoFiltro)
                                           && (x.qtdtentativatransmissao < QtdMaximaTentativas) && (situacaoAverbar.Contains(x.situacao)))
                                    .OrderBy(x => x.sequencia).ToList();

                                if (lstAverbarMDF.Count() > 0)
                                {
                                    var groupedAverbarMDF = lstAverbarMDF.GroupBy(x => new { x.grupo, x.empresa, x.filialdocumento }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filialdocumento , Element = y });
                                    
                                    foreach (var item in groupedAverbarMDF)
                                    {
                                        cGefu = String.Format("{0}.{1}.{2}", item.grupo, item.empresa, item.filialdocumento);
                                        if (ControleExecucaoThreadAverbacao.Where(ControleEmExecucao).FirstOrDefault() == null)
                                        {
                                            var controle = new ControleEmissao();
                                            controle.processo = "AverbacaoMDFe";
                                            controle.controle = cGefu;
                                            controle.dtexecucao = DateTime.Now;
                                            controle.thrd = new Thread(delegate ()
                                            {
                                                PreencherAverbacao(item.grupo, item.empresa, item.filialdocumento, item.Element.Select(x => x.sequencia).ToList());
                                            });
                                            controle.thrd.Start();
                                            ControleExecucaoThreadAverbacao.Add(controle);
                                            logIncluir.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                                        }
                                    }
                                }
                            }
                            #endregion
                            #region Coleta

                            if (ParametroSistema.processarAverbacaoColeta == true)
                            {
                                // Coleta rows use the same date, attempt and situação filters.
                                List<averbacaoseguro> lstAverbarCOL = repAverbacaoseguro
                                    .Get(x =>
                                    (
                                           (x.tipodocumento == (int)enumTipoDocumento.Coleta)

                                           && (x.dtinc >= dtInclusaoFiltro)
                                           && (x.qtdtentativatransmissao < QtdMaximaTentativas)
                                           && (situacaoAverbar.Contains(x.situacao))

                                    )
                                    )
                                    .OrderBy(x => x.sequencia).ToList();

                                if (lstAverbarCOL.Count() > 0)
                                {
                                    var groupedAverbarCOL = lstAverbarCOL.GroupBy(x => new { x.grupo, x.empresa, x.filialdocumento }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filialdocumento, Element = y });
                                    foreach (var item in groupedAverbarCOL)
                                    {
                                        cGefu = String.Format("{0}.{1}.{2}", item.grupo, item.empresa, item.filialdocumento);
                                        if (ControleExecucaoThreadAverbacao.Where(ControleEmExecucao).FirstOrDefault() == null)
                                        {
                                            var controle = new ControleEmissao();
                                            controle.processo = "AverbacaoColeta";
                                            controle.controle = cGefu;
                                            controle.dtexecucao = DateTime.Now;
                                            controle.thrd = new Thread(delegate ()
                                            {
                                                PreencherAverbacao(item.grupo, item.empresa, item.filialdocumento, item.Element.Select(x => x.sequencia).ToList());
                                            });
                                            controle.thrd.Start();
                                            ControleExecucaoThreadAverbacao.Add(controle);
                                            logIncluir.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                                        }
                                    }
                                }
                            }

                            #endregion
                            #region Recibo

                            if (ParametroSistema.processarAverbacaoRecibo == true)
                            {
                                // Recibo rows use the same date, attempt and situação filters.
                                List<averbacaoseguro> lstAverbarRecibo = repAverbacaoseguro
                                    .Get(x =>
                                    (
                                        (x.tipodocumento == (int)enumTipoDocumento.Recibo)

                                        && (x.dtinc >= dtInclusaoFiltro)
                                        && (x.qtdtentativatransmissao < QtdMaximaTentativas)
                                        && (situacaoAverbar.Contains(x.situacao))
                                    )
                                    )
                                    .OrderBy(x => x.sequencia).ToList();

                                if (lstAverbarRecibo.Count() > 0)
                                {
                                    var groupedAverbarRecibo = lstAverbarRecibo.GroupBy(x => new { x.grupo, x.empresa, x.filialdocumento }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filialdocumento, Element = y });
                                    foreach (var item in groupedAverbarRecibo)
                                    {
                                        cGefu = String.Format("{0}.{1}.{2}", item.grupo, item.empresa, item.filialdocumento);
                                        if (ControleExecucaoThreadAverbacao.Where(ControleEmExecucao).FirstOrDefault() == null)
                                        {
                                            var controle = new ControleEmissao();
                                            controle.processo = "AverbacaoRecibo";
                                            controle.controle = cGefu;
                                            controle.dtexecucao = DateTime.Now;
                                            controle.thrd = new Thread(delegate ()
                                            {
                                                PreencherAverbacao(item.grupo, item.empresa, item.filialdocumento, item.Element.Select(x => x.sequencia).ToList());
                                            });
                                            controle.thrd.Start();
                                            ControleExecucaoThreadAverbacao.Add(controle);
                                            logIncluir.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                                        }
                                    }
                                }
                            }

                            #endregion
                        }
                    }

                    // Checked after each pass against the possibly reloaded parameters; when every
                    // averbação type is off, the loop ends and the thread finishes.
                    if (ParametroSistema.processarAverbacaoCTe == false && ParametroSistema.processarAverbacaoNFS == false && ParametroSistema.processarAverbacaoMDFe == false && ParametroSistema.processarAverbacaoColeta == false && ParametroSistema.processarAverbacaoRecibo == false)
                    {
                        break;
                    }

                    // Sleeps only while running, so shutdown does not wait through another
                    // interval.
                    if (this.bNonStop == true)
                    {
                        Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoAverbacao));
                    }

                }

                // On shutdown, waits for the averbação threads still running before this thread
                // ends.
                if (this.bNonStop == false)
                {
                    RemoveThreadListaAverbacao(null);
                }

            }
            catch (Exception ex)
            {
                // Any exception ends the whole averbação loop after the Windows event is written;
                // unlike the per-lot handling, nothing resumes inside this thread.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }

        }
    }
}
