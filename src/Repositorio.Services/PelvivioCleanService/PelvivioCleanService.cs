/*
 * Runs scheduled batch deletion of old table rows. Each call of ExecutarProcedimento first loads
 * the service parameters, or reloads them once they are old enough. It then records a
 * last-execution mark, prunes finished worker threads, and reads the active deletion schedules.
 * For each schedule whose weekday flag is set and whose time window is open, or opens within 30
 * minutes, it starts one worker thread. Each worker uses its own transaction and log, waits for
 * the window start if needed, deletes rows in batches, and then runs the optional VACUUM and
 * REINDEX steps. The ControleExecucaoThread list, touched only by the scheduling calls, keeps a
 * schedule from getting a second worker while its thread is alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using Repositorio.Util;
using Repositorio.DAL.Contexto;
using Repositorio.Services.Maintenance;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.DAL.Funcoes;
using Repositorio.Entidades.Funcoes;
using System.Globalization;

namespace Repositorio.Services.PelvivioCleanService
{
    public class Agendamento
    {
        /// <summary>
        /// Log name and source passed to every LogIncluir and to EventoWindows, shared by the
        /// scheduler and the workers.
        /// </summary>
        private static string EventoWindowsLog = "CleanService";
        private static string EventoWindowsFonte = "ServicoLimpeza";

        /// <summary>
        /// One entry per started worker thread, identified by the pair processo and controle.
        /// </summary>
        private class ControleEmissao
        {
            public string processo { get; set; }
            /// <summary>
            /// Holds the schedule sequence as a string, so the duplicate check in
            /// ExecutarProcedimento compares it against sequencia.ToString().
            /// </summary>
            public string controle { get; set; }
            public DateTime dtexecucao { get; set; }
            /// <summary>
            /// Liveness of this thread is what RemoveThreadLista tests before dropping the entry.
            /// </summary>
            public Thread thrd { get; set; }
        }

        /// <summary>
        /// Registry of running workers, read and changed only from ExecutarProcedimento and
        /// RemoveThreadLista, never from the worker threads.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThread = new List<ControleEmissao>();
        /// <summary>
        /// Moment of the last parameter load, compared with TempoPadraoParametrosRecarregar to
        /// decide when to reload.
        /// </summary>
        private DateTime dtHoraCarregamentoParametro;
        /// <summary>
        /// Created lazily on the first call; while it stays null, every later call tries to create
        /// it again.
        /// </summary>
        public Maintenance.CleanService ParametroSistema;

        public void ExecutarProcedimento()
        {
            string sMsg = "";
            try
            {
                using (Transacao pTransacao = new Transacao())
                {
                    LogIncluir plog = null;
                    try
                    {
                        // If this constructor throws, plog stays null and the catch below rethrows
                        // to the outer handler.
                        plog = new LogIncluir(enuCodigoServico.CleanService, EventoWindowsLog, EventoWindowsFonte, pTransacao.getContext());

                        pTransacao.SetProcedureLog(plog.GravaLog);

                        if (ParametroSistema == null)
                        {
                            ParametroSistema = new Maintenance.CleanService(EventoWindowsLog, EventoWindowsFonte, pTransacao.getContext());
                            dtHoraCarregamentoParametro = DateTime.Now;
                        }
                        else
                        {
                            // Reloads once the parameters are at least
                            // TempoPadraoParametrosRecarregar minutes old; with a value of 10, a
                            // load at 08:00 is refreshed on the first call at or after 08:10.
                            if ((DateTime.Now - dtHoraCarregamentoParametro) >= new TimeSpan(0, ParametroSistema.TempoPadraoParametrosRecarregar, 0))
                            {
                                ParametroSistema.CarregarParametros(pTransacao.getContext());
                                dtHoraCarregamentoParametro = DateTime.Now;
                            }
                        }

                        fnc_gerenciamentoservico_atualizarultimaexecucaoFuncao fncgatu = new fnc_gerenciamentoservico_atualizarultimaexecucaoFuncao(pTransacao.getContext());
                        // Marks this service's last execution under its CodigoServico, passing
                        // null as the second argument.
                        fncgatu.Executar(ParametroSistema.CodigoServico, null);
                        
                    }
                    catch (Exception ex)
                    {
                        // Rethrowing here whenever the log could not be created means plog is
                        // never null past this block, which the scheduling loop relies on.
                        if (plog == null) throw;
                        // Parameter and last-execution errors are only logged, so pruning and
                        // scheduling still run in the same call.
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimento_ErroCarregarParametros", ex, true, EventoWindowsLog, EventoWindowsFonte);
                    }

                    // Pruning before scheduling lets a schedule whose previous worker already
                    // ended get a new thread in this same call.
                    RemoveThreadLista(plog);

                    using (agendamentodelecaoregistroRepositorio eAgDeRe = new agendamentodelecaoregistroRepositorio(pTransacao.getContext()))
                    {
                        // Only active schedules are read, and ToList loads them all before any
                        // worker is started.
                        foreach (var agendamento in eAgDeRe.Get(x => x.ativoinativo == 1).ToList())
                        {
                            sMsg = "Verificando agendamento de sequencia: " + agendamento.sequencia + ".";
                            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".VerificarAgendamentos", sMsg);

                            // The schedule is considered only when the flag for today's weekday is
                            // 1.
                            if ((
                                    (DateTime.Now.DayOfWeek == DayOfWeek.Sunday && agendamento.executardomingo == 1) ||
                                    (DateTime.Now.DayOfWeek == DayOfWeek.Monday && agendamento.executarsegunda == 1) ||
                                    (DateTime.Now.DayOfWeek == DayOfWeek.Tuesday && agendamento.executarterca == 1) ||
                                    (DateTime.Now.DayOfWeek == DayOfWeek.Wednesday && agendamento.executarquarta == 1) ||
                                    (DateTime.Now.DayOfWeek == DayOfWeek.Thursday && agendamento.executarquinta == 1) ||
                                    (DateTime.Now.DayOfWeek == DayOfWeek.Friday && agendamento.executarsexta == 1) ||
                                    (DateTime.Now.DayOfWeek == DayOfWeek.Saturday && agendamento.executarsabado == 1)
                                 )
                            )
                            {
                                CultureInfo nf = new CultureInfo("pt-BR");
                                // Each boundary is built by formatting today's date and the
                                // schedule's time-of-day in pt-BR and parsing the result back; for
                                // example, an initial hour of 22:00 gives today at 22:00.
                                DateTime dtIni = Convert.ToDateTime(DateTime.Now.ToString("dd/MM/yyyy", nf) + ' ' + agendamento.hrexecucaoinicial.ToString("HH:mm:ss", nf), nf);
                                DateTime dtFim = Convert.ToDateTime(DateTime.Now.ToString("dd/MM/yyyy", nf) + ' ' + agendamento.hrexecucaofinal.ToString("HH:mm:ss", nf), nf);
                                // Midnight at the start of today, used with AddDays(1) to bound a
                                // window that crosses midnight.
                                DateTime dtZero = Convert.ToDateTime(DateTime.Now.ToString("dd/MM/yyyy", nf) + " 00:00:00", nf);

                                TimeSpan tiniDif = dtIni - DateTime.Now;
                                TimeSpan tfimDif = dtFim - DateTime.Now;
                                // Zero by default, so the worker starts deleting immediately
                                // unless the window is about to open.
                                TimeSpan tsParametro = TimeSpan.Parse("00:00:00");

                                bool executar = false;

                                // Start time strictly between 0 and 30 minutes ahead: with a start
                                // of 14:00 and now 13:45, tiniDif is 15 minutes, which the worker
                                // sleeps before deleting.
                                if (tiniDif > TimeSpan.Parse("00:00:00") && tiniDif < TimeSpan.Parse("00:30:00"))
                                {
                                    executar = true;
                                    tsParametro = tiniDif;
                                }
                                else if (dtFim > dtIni)
                                {
                                    // Same-day window, for example 08:00 to 18:00: it runs when
                                    // now falls between the two, bounds included.
                                    if (DateTime.Now >= dtIni && DateTime.Now <= dtFim)
                                    {
                                        executar = true;
                                    }

                                }
                                else if ((DateTime.Now >= dtIni && DateTime.Now <= dtZero.AddDays(1)) || (DateTime.Now >= dtZero && DateTime.Now <= dtFim))
                                {
                                    // Reached when the end is not after the start, as in 22:00 to
                                    // 02:00: at 23:15 the first test holds, at 01:00 the second
                                    // holds, and at 10:00 neither holds.
                                    executar = true;
                                }

                                // A worker is started only when no CLEAN entry exists for this
                                // sequence, so a schedule never has two live workers.
                                if (executar && ControleExecucaoThread.Where(x => x.processo == "CLEAN" && x.controle == agendamento.sequencia.ToString()).FirstOrDefault() == null)
                                {
                                    ControleEmissao _ctlemissao = new ControleEmissao();

                                    _ctlemissao.processo = "CLEAN";
                                    _ctlemissao.controle = agendamento.sequencia.ToString();
                                    _ctlemissao.dtexecucao = DateTime.Now;
                                    // Both agendamento and tsParametro are scoped to this
                                    // iteration, so each thread keeps its own schedule and wait
                                    // time.
                                    _ctlemissao.thrd = new Thread(() => { ThreadDeletarRegistro(agendamento, tsParametro); });
                                    _ctlemissao.thrd.Start();
                                    // The entry stays until a later RemoveThreadLista finds the
                                    // thread no longer alive.
                                    ControleExecucaoThread.Add(_ctlemissao);

                                    plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", _ctlemissao.processo, _ctlemissao.controle, pMensagem: "ADICIONADO", pParametros: tsParametro.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures reaching this point, including a failed log creation, go only to the
                // Windows event log and are not rethrown to the caller.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, pMensagem: null, pTipoEvento: System.Diagnostics.EventLogEntryType.Error, pException: e);
            }
        }

        private void ThreadDeletarRegistro(Entidades.Repositorios.agendamentodelecaoregistro pAgendamento, TimeSpan pTempoEspera)
        {
            // Declared outside the using block so the catch can still tell whether the log was
            // created.
            Transacao pTransacao = null;
            LogIncluir plog = null;
            try
            {
                using (pTransacao = new Transacao())
                {
                    plog = new LogIncluir(enuCodigoServico.CleanService, EventoWindowsLog, EventoWindowsFonte, pTransacao.getContext());
                    pTransacao.SetProcedureLog(plog.GravaLog);

                    // Blocks this worker thread only; with a zero wait it continues at once.
                    Thread.Sleep(pTempoEspera);

                    ProcessarDeletarRegistro(pAgendamento, pTransacao, plog);
                }
            }
            catch (Exception e)
            {
                // Falls back to the Windows event log when the failure happened before the
                // database log existed.
                if (plog == null)
                    EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, pMensagem: null, pTipoEvento: System.Diagnostics.EventLogEntryType.Error, pException: e);
                else
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".DeletarRegistro", pException: e);
            }
        }

        private void ProcessarDeletarRegistro(Entidades.Repositorios.agendamentodelecaoregistro pAgendamento, Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                // Loop stop flag, set when the condition fails or a batch deletes zero rows.
                bool semregistroexcluido = false;
                // Set once any batch removes rows, which gates all the maintenance steps below.
                bool _vacuumanalyze = false;
                string sMsg = "";

                CultureInfo nf = new CultureInfo("pt-BR");

                sMsg = string.Format("Inicio processo exclusão tabela {0}.", pAgendamento.nometabela);
                plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarDeletarRegistro", sMsg, pCodAgendamentoDelecaoRegistro: pAgendamento.sequencia);

                // a janela que passa da meia-noite, iniciada antes dela, termina no dia seguinte
                DateTime dtFim = Convert.ToDateTime(DateTime.Now.ToString("dd/MM/yyyy", nf) + ' ' + pAgendamento.hrexecucaofinal.ToString("HH:mm:ss", nf), nf);
                // With a 22:00 to 02:00 window, a worker starting at 23:00 first gets today 02:00,
                // which has passed, so it moves to tomorrow 02:00; starting at 01:00, it keeps
                // today 02:00.
                if (pAgendamento.hrexecucaofinal.TimeOfDay < pAgendamento.hrexecucaoinicial.TimeOfDay && dtFim < DateTime.Now)
                    dtFim = dtFim.AddDays(1);

                // The end time is checked only between batches, so a batch started just before
                // dtFim may finish after it.
                while ((dtFim - DateTime.Now) > TimeSpan.Parse("00:00:00") && !semregistroexcluido)
                {
                    // The condition is rebuilt before every batch from the schedule's sequence,
                    // and only the first returned row is used.
                    fnc_agendamentodelecaoregistro_montarcondicao condicao = (new fnc_agendamentodelecaoregistro_montarcondicaoFuncao(pTransacao.getContext())).ExecuteProc("fnc_agendamentodelecaoregistro_montarcondicao", pAgendamento.sequencia.ToString()).FirstOrDefault();

                    // A failed condition ends the loop for this schedule with a warning and no
                    // deletion.
                    if (!condicao.retorno)
                    {
                        sMsg = string.Format("Ocorre um erro ao montar a condição para o agendamento de sequencia {0}, retorno: {1}.", pAgendamento.sequencia, condicao.mensagem);
                        plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarDeletarRegistro", sMsg, pCodAgendamentoDelecaoRegistro: pAgendamento.sequencia);
                        semregistroexcluido = true;
                    }
                    else
                    {
                        // Each single quote and each slash is doubled, so a='x' becomes a=''x''.
                        string _condicao = condicao.condicao.Replace("'", "''").Replace("/", "//");
                        if (!string.IsNullOrEmpty(_condicao))
                        {
                            sMsg = string.Format("Condição montada com sucesso para o agendamento de sequencia {0}, condição: {1}.", pAgendamento.sequencia, _condicao);
                            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarDeletarRegistro", sMsg, pCodAgendamentoDelecaoRegistro: pAgendamento.sequencia);
                        }

                        // Deletes up to qtddelecaoregistro rows of nometabela whose date field is
                        // older than qtddiapermanece days, further limited by the condition.
                        fnc_delecaodinamica_registro processo = (new fnc_delecaodinamica_registroFuncao(pTransacao.getContext())).Executar(pAgendamento.nometabela, pAgendamento.campodatafiltro, pAgendamento.qtddiapermanece, pAgendamento.qtddelecaoregistro, _condicao, true);
                        // Only a batch of zero affected rows ends the loop; a failed batch that
                        // still reports affected rows lets it continue.
                        if (processo.linhasafetadas == 0)
                        {
                            semregistroexcluido = true;
                        }
                        else
                        {
                            _vacuumanalyze = true;
                        }

                        // The result is logged separately from the stop decision above, and its
                        // mensagem is reported as the deleted total.
                        if (processo.retorno)
                        {
                            sMsg = string.Format("Os registros da tabela {0} foram excluidos com sucesso, total de registros excluídos: {1}.", pAgendamento.nometabela, processo.mensagem);
                            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarDeletarRegistro", sMsg, pCodAgendamentoDelecaoRegistro: pAgendamento.sequencia);
                        }
                        else
                        {
                            sMsg = string.Format("Ocorre um erro ao tentar excluir os registros da tabela {0}, retorno: {1}.", pAgendamento.nometabela, processo.mensagem);
                            plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarDeletarRegistro", sMsg, pCodAgendamentoDelecaoRegistro: pAgendamento.sequencia);
                        }
                    }
                }

                // Skipped when no batch deleted anything, so tables without changes are not
                // vacuumed or reindexed.
                if (_vacuumanalyze)
                {
                    if (pAgendamento.executarvacuumanalyze == 1)
                    {
                        // Each maintenance step has its own try, so a failure is logged and the
                        // following steps still run, in the order ANALYZE, FULL, REINDEX.
                        try
                        {
                            (new fnc_delecaodinamica_registroFuncao(pTransacao.getContext())).ExecutarVacuumANALYZE(pAgendamento.nometabela);
                            sMsg = string.Format("Executado VACUUM ANALYZE tabela {0}.", pAgendamento.nometabela);
                            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarDeletarRegistro_VacuumAnalyze", sMsg, pCodAgendamentoDelecaoRegistro: pAgendamento.sequencia);
                        }
                        catch (Exception e)
                        {
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarDeletarRegistro_VacuumAnalyze", pException: e);
                        }
                    }

                    if (pAgendamento.executarvacuumfull == 1)
                    {
                        try
                        {
                            (new fnc_delecaodinamica_registroFuncao(pTransacao.getContext())).ExecutarVacuumFULL(pAgendamento.nometabela);
                            sMsg = string.Format("Executado VACUUM FULL tabela {0}.", pAgendamento.nometabela);
                            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarDeletarRegistro_VacuumFull", sMsg, pCodAgendamentoDelecaoRegistro: pAgendamento.sequencia);
                        }
                        catch (Exception e)
                        {
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarDeletarRegistro_VacuumFull", pException: e);
                        }
                    }

                    if (pAgendamento.executarreindex == 1)
                    {
                        try
                        {
                            (new fnc_delecaodinamica_registroFuncao(pTransacao.getContext())).ExecutarREINDEX(pAgendamento.nometabela);
                            sMsg = string.Format("Executado REINDEX tabela {0}.", pAgendamento.nometabela);
                            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarDeletarRegistro_Reindex", sMsg, pCodAgendamentoDelecaoRegistro: pAgendamento.sequencia);

                        }
                        catch (Exception e)
                        {
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarDeletarRegistro_Reindex", pException: e);
                        }

                    }
                }
                // The final hour is logged with the invariant culture, unlike the pt-BR formatting
                // used to build dtFim.
                sMsg = string.Format("Finalizando agendamento, sequencia: {0}, hora final: {1}.", pAgendamento.sequencia, pAgendamento.hrexecucaofinal.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarDeletarRegistro", sMsg, pCodAgendamentoDelecaoRegistro: pAgendamento.sequencia);
            }
            catch (Exception e)
            {
                // Any uncaught error ends this schedule's run, and it is logged against the
                // schedule's sequence.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarDeletarRegistro", pCodAgendamentoDelecaoRegistro: pAgendamento.sequencia, pException: e);
            }
        }

        private void RemoveThreadLista(LogIncluir plog)
        {
            try
            {
                // Iterates over a copy so entries can be removed from the list without breaking
                // the enumeration.
                foreach (ControleEmissao _ctlx in ControleExecucaoThread.ToList())
                {
                    // A thread that has ended, whether normally or through its own catch, frees
                    // its schedule sequence for a new worker.
                    if (!_ctlx.thrd.IsAlive)
                    {
                        plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", _ctlx.processo, _ctlx.controle, pMensagem: "REMOVIDO");
                        ControleExecucaoThread.Remove(_ctlx);
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the failure against the registry; entries not yet checked stay until the
                // next call.
                plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThread", null, null, null, null, null, null, null, null, null, null, null, null, null, null, e, EventoWindowsLog, EventoWindowsFonte);
            }
        }

    }
}
