/*
 * Processes pending XML download requests (xmldownload rows with situacao 1) by asking web
 * services for each access key. Each row is then saved as 2 when a matching xmldocumentoeletronico
 * row exists, or 3 on failure, together with a message and a timestamp. ThreadDownloadXML runs
 * ExecutarDownloadXML once per cycle, each time with a new Transacao and LogIncluir, and sleeps
 * between cycles. It makes a single pass when the DownloadXMLChaveAcesso parameter is off. The
 * DrateVioVirtual2 call is always tried first, and SimConsulta is a fallback that runs only when
 * the company has a chaveacessosim configured. RemoveThreadLista prunes the shared
 * ControleExecucaoThread list, and once bNonStop is false it also stops threads that are still
 * running.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Repositorio.Services.ProcessamentoDocumentoEletronico
{
    public partial class ProcessamentoDocumentoEletronico
    {
        #region public void RemoveThreadLista(LogIncluir plog = null)
        public void RemoveThreadLista(LogIncluir plog = null)
        {
            try
            {
                // Iterates over a ToList snapshot so entries can be removed from
                // ControleExecucaoThread inside the loop without invalidating the enumerator.
                foreach (var item in ControleExecucaoThread.ToList())
                {
                    // Finished threads are dropped whether or not the service is stopping; live
                    // threads are touched only after bNonStop turns false.
                    if (!item.thrd.IsAlive)
                    {
                        plog?.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", item.processo, item.controle, null, null, null, null, null, null, null, null, "REMOVIDO", null);
                        ControleExecucaoThread.Remove(item);
                    }
                    else if (!bNonStop)
                    {
                        // A thread blocked in sleep, wait or join is aborted; any other live
                        // thread is joined, which blocks this caller until that thread ends on its
                        // own.
                        if (item.thrd.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
                            item.thrd.Abort();
                        else
                            item.thrd.Join();
                        ControleExecucaoThread.Remove(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the pass early; entries not yet reached stay in the list for
                // the next call.
                plog?.GravarLog(enuTipoLog.Error, "ControleExecucaoThread", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
            }
        }
        #endregion

        #region private void ThreadDownloadXML()
        private void ThreadDownloadXML()
        {
            try
            {
                while (bNonStop)
                {
                    // The using disposes each cycle's Transacao before the sleep, so every pass
                    // works on a fresh context.
                    using (Transacao trans = new Transacao())
                    {
                        LogIncluir log = new LogIncluir(enuCodigoServico.Pelvivio_E, EventoWindowsLog, EventoWindowsFonte, trans.getContext());
                        // The log writes through the transaction's own context and is registered
                        // as the transaction's log procedure, so both share one unit of work.
                        trans.SetProcedureLog(log.GravaLog);

                        ExecutarDownloadXML(trans, log);
                    }

                    // Checked after the pass: with the parameter off the loop exits after one run.
                    // Otherwise it sleeps only while still running, so a stop request skips the
                    // wait.
                    if (!ParametroSistema.DownloadXMLChaveAcesso)
                        break;
                    else if (bNonStop)
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoDownloadXML));
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes a cycle ends the thread for good; it is written to
                // the Windows event log and the loop is not restarted.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// plog is dereferenced without a null check here, so callers must pass a log.
        /// </summary>
        public void ExecutarDownloadXML(Transacao pTransacao, LogIncluir plog)
        {
            // Vaiparafrente means the first service did not settle the row and the SimConsulta
            // fallback should be tried; it is reset for every row.
            bool Vaiparafrente = false;
            string xRetorno = "";

            Repositorio.DAL.Repositorios.xmldownloadRepositorio xmlDownloadRepo = new Repositorio.DAL.Repositorios.xmldownloadRepositorio(pTransacao.getContext());
            global::Services.WS.SimConsulta.SimConsulta sim = new global::Services.WS.SimConsulta.SimConsulta();
            // Both proxies build their endpoint from the same cUrlWebService base.
            sim.Url = cUrlWebService + "DrateVio/EDIWS/SimConsulta.asmx";

            Repositorio.Services.WS.Drateviovirtual2.DrateVioVirtual2 vir2 = new WS.Drateviovirtual2.DrateVioVirtual2();
            vir2.Url = cUrlWebService + "DrateVio/EDIWS/DrateVioVirtual2.asmx";

            try
            {
                Repositorio.Entidades.Repositorios.dratevioi_empresa_configuracao empconf = null;
                // Only rows with situacao 1 are picked up, sorted by filial so each group below
                // keeps filial order.
                List<Repositorio.Entidades.Repositorios.xmldownload> lstXMLDownloadGE = xmlDownloadRepo.Get(x => x.situacao == 1)
                    .OrderBy(x => x.filial)
                    .ToList();

                if (lstXMLDownloadGE.Count() > 0)
                {
                    // Grouping by grupo and empresa lets the configuration be read once per pair.
                    // For example, sorted rows (G1,E2,F1), (G1,E1,F2), (G1,E1,F3) give group
                    // (G1,E2) first with F1, then (G1,E1) with F2 and F3.
                    foreach (var XMLdownloadGE in lstXMLDownloadGE
                                .GroupBy(x => new { grupo = x.grupo, empresa = x.empresa })
                                .Select(y => new { grupo = y.Key.grupo, empresa = y.Key.empresa, listDoc = y }))
                    {
                        using (dratevioi_empresa_configuracaoRepositorio empconfrepo = new dratevioi_empresa_configuracaoRepositorio(pTransacao.getContext()))
                        {
                            // empconf is null when the pair has no configuration row, which later
                            // disables the fallback for the whole group.
                            empconf = empconfrepo.Get(x => x.grupo == XMLdownloadGE.grupo && x.empresa == XMLdownloadGE.empresa).FirstOrDefault();
                        }

                        foreach (var XMLdownload in XMLdownloadGE.listDoc)
                        {
                            Vaiparafrente = false;

                            try
                            {
                                Repositorio.Services.WS.Drateviovirtual2.RetornoDrateVioVirtual2Simples retdrateviovirtual2 = vir2.DownloadNFeDistribuicaoDFe(XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, XMLdownload.chaveacesso);

                                // On a service failure the row is saved as 3, but Vaiparafrente is
                                // still set, so a successful fallback can later move it to 2.
                                if (!retdrateviovirtual2.CodigoRetorno)
                                {
                                    xRetorno = string.Format("Erro (Retorno do EDIWS método \"DownloadNFeDistribuicaoDFe\" paramêtros({0},{1},{2},{3})): ", XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, XMLdownload.chaveacesso) + retdrateviovirtual2.DescricaoRetorno;
                                    plog.GravarLog(enuTipoLog.Error, ToString() + ".ExecutarDownloadXML", xRetorno, null, null, XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, null, null, null, null, null, null, XMLdownload.chaveacesso);
                                    XMLdownload.situacao = 3;
                                    XMLdownload.mensagem = xRetorno;
                                    XMLdownload.dtalt = new DateTime?(DateTime.Now);
                                    xmlDownloadRepo.Atualizar(XMLdownload, new string[] { "situacao", "mensagem", "dtalt" });
                                    xmlDownloadRepo.SaveAll();
                                    Vaiparafrente = true;
                                }
                                else
                                {
                                    xRetorno = string.Format("Efetuada consulta com sucesso, método \"DownloadNFeDistribuicaoDFe\" paramêtros({0},{1},{2},{3})): ", XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, XMLdownload.chaveacesso) + retdrateviovirtual2.DescricaoRetorno;
                                    plog.GravarLog(enuTipoLog.Debug, ToString() + ".ExecutarDownloadXML", xRetorno, null, null, XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, null, null, null, null, null, null, XMLdownload.chaveacesso);
                                    Repositorio.DAL.Repositorios.xmldocumentoeletronicoRepositorio xmldoceletrepo = new xmldocumentoeletronicoRepositorio(pTransacao.getContext());
                                    // A successful service reply alone does not finish the row; it
                                    // becomes 2 only if xmldocumentoeletronico already holds this
                                    // chaveacesso.
                                    if (xmldoceletrepo.Get(x => x.chaveacesso == XMLdownload.chaveacesso).FirstOrDefault() != null)
                                    {
                                        XMLdownload.situacao = 2;
                                        XMLdownload.mensagem = xRetorno;
                                        XMLdownload.dtalt = new DateTime?(DateTime.Now);
                                        xmlDownloadRepo.Atualizar(XMLdownload, new string[] { "situacao", "mensagem", "dtalt" });
                                        xmlDownloadRepo.SaveAll();
                                    }
                                    else
                                    {
                                        // situacao is left at 1 here, so without a configured
                                        // fallback the row stays pending and is retried on the
                                        // next cycle.
                                        XMLdownload.mensagem = xRetorno;
                                        XMLdownload.dtalt = new DateTime?(DateTime.Now);
                                        xmlDownloadRepo.Atualizar(XMLdownload, new string[] { "mensagem", "dtalt" });
                                        xmlDownloadRepo.SaveAll();
                                        Vaiparafrente = true;
                                    }
                                    xmldoceletrepo.Dispose();
                                }

                                if (Vaiparafrente)
                                {
                                    // The fallback runs only when the company configuration exists
                                    // and has a non-empty chaveacessosim.
                                    if (empconf != null && !string.IsNullOrEmpty(empconf.chaveacessosim))
                                    {
                                        global::Services.WS.SimConsulta.RetornoWSSimConsulta retsim = sim.ConsultaSimNFeCompleta(XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, XMLdownload.chaveacesso, false);

                                        // retsim.erro marks the row 3 and stores the service's
                                        // message.
                                        if (retsim.erro)
                                        {
                                            xRetorno = string.Format("Efetuada consulta mas não foi possível efetuar o download, método \"ConsultaSimNFeCompleta\" paramêtros({0},{1},{2},{3}): ", XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, XMLdownload.chaveacesso) + retsim.mensagem;
                                            plog.GravarLog(enuTipoLog.Warning, ToString() + ".ExecutarDownloadXML", xRetorno, null, null, XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, null, null, null, null, null, null, XMLdownload.chaveacesso);
                                            XMLdownload.situacao = 3;
                                            XMLdownload.mensagem = xRetorno;
                                            XMLdownload.dtalt = new DateTime?(DateTime.Now);
                                            xmlDownloadRepo.Atualizar(XMLdownload, new string[] { "situacao", "mensagem", "dtalt" });
                                            xmlDownloadRepo.SaveAll();
                                        }
                                        else
                                        {
                                            // This second lookup repository is built from the log
                                            // delegate rather than the transaction context; it
                                            // repeats the chaveacesso check after the fallback
                                            // call.
                                            Repositorio.DAL.Repositorios.xmldocumentoeletronicoRepositorio xmldoceletrepo = new xmldocumentoeletronicoRepositorio(plog.GravaLog);
                                            if (xmldoceletrepo.Get(x => x.chaveacesso == XMLdownload.chaveacesso).FirstOrDefault() != null)
                                            {
                                                xRetorno = string.Format("Efetuada consulta com sucesso, método \"ConsultaSimNFeCompleta\" paramêtros({0},{1},{2},{3}): ", XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, XMLdownload.chaveacesso);
                                                plog.GravarLog(enuTipoLog.Debug, ToString() + ".ExecutarDownloadXML", xRetorno, null, null, XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, null, null, null, null, null, null, XMLdownload.chaveacesso);
                                                XMLdownload.situacao = 2;
                                                // mensagem is not updated on this path, so the row
                                                // keeps the message saved by the earlier branch.
                                                XMLdownload.dtalt = new DateTime?(DateTime.Now);
                                                xmlDownloadRepo.Atualizar(XMLdownload, new string[] { "situacao", "dtalt" });
                                                xmlDownloadRepo.SaveAll();
                                            }
                                            else
                                            {
                                                // The fallback reported no error, but no document
                                                // exists for the key, so the row is still marked 3.
                                                xRetorno = string.Format("Efetuada consulta mas não foi possível efetuar o download, método \"ConsultaSimNFeCompleta\" paramêtros({0},{1},{2},{3}): ", XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, XMLdownload.chaveacesso);
                                                plog.GravarLog(enuTipoLog.Warning, ToString() + ".ExecutarDownloadXML", xRetorno, null, null, XMLdownload.grupo, XMLdownload.empresa, XMLdownload.filial, null, null, null, null, null, null, XMLdownload.chaveacesso);
                                                XMLdownload.situacao = 3;
                                                XMLdownload.mensagem = xRetorno;
                                                XMLdownload.dtalt = new DateTime?(DateTime.Now);
                                                xmlDownloadRepo.Atualizar(XMLdownload, new string[] { "situacao", "mensagem", "dtalt" });
                                                xmlDownloadRepo.SaveAll();
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A per-row exception is logged with the DrateVioVirtual2 URL
                                // only. The row keeps whatever was last saved, often still 1, and
                                // processing continues with the next row.
                                xRetorno = string.Format("Url WebService: {0},", vir2.Url);
                                plog.GravarLog(enuTipoLog.Error, ToString() + ".ExecutarDownloadXML", xRetorno, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception outside the per-row handler, such as in the pending query or a
                // configuration lookup, abandons all remaining groups for this cycle.
                plog.GravarLog(enuTipoLog.Error, ToString() + ".ExecutarDownloadXML", ex, true, EventoWindowsLog, EventoWindowsFonte);
            }
            finally
            {
                // The proxies and the download repository are disposed on every path, including
                // failures.
                sim.Dispose();
                vir2.Dispose();
                xmlDownloadRepo.Dispose();
            }
        }
        #endregion
    }
}
