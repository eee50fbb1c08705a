/*
 * Sends vale pedágio entries and electronic-document batches to SOAP web services under
 * cUrlWebService, then records each outcome in the queue tables and the logs. ProcessarValePedagio
 * walks a list of queued vale pedágio entries and checks each one's registered record. Entries
 * whose situacaointerno is not 1 are closed without sending, and the rest are sent one at a time;
 * a queue row moves to situacao 2 on success, or its failed attempts are counted until it reaches
 * situacao 3 at QtdMaximaTentativas. processarLote sends one batch with the company's web-service
 * access key, logs the reply, hands accepted batches to processarRetornoEnvioLote, and passes its
 * error flag to RegistraQtdDeTentativas. RemoveThreadListaValePedagio prunes the shared
 * ControleExecucaoThreadValePedagio list of worker threads.
 */
using Repositorio.DAL.Contexto;
using Repositorio.Entidades;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Net.Http;
using System.Threading;
using System.Xml.Serialization;
using Repositorio.Entidades.Repositorios;
using Repositorio.DAL.Repositorios;
using Repositorio.DAL.Repositorios.Base;
using ValePedagio = Services.WS.ValePedagio;
using System.Windows.Forms.VisualStyles;
using System.Windows.Forms;
using Repositorio.Services.WS.Drateviovirtual2;

namespace Repositorio.Services.ProcessamentoDocumentoEletronico
{
    public partial class ProcessamentoDocumentoEletronico
    {
        #region Vale Pedagio
        /// <summary>
        /// Each entry runs in its own try/catch/finally, so a failure on one entry is logged and
        /// counted against that entry alone while the loop goes on. The outer catch only sees
        /// failures outside that block, such as building the proxy or the repository. It logs them
        /// once and touches no queue row. Every repository here is built on
        /// pTransacao.getContext(), so all reads and updates share that context.
        /// </summary>
        public void ProcessarValePedagio(int pGrupo, int pEmpresa, int pFilial, List<Repositorio.Entidades.Repositorios.gerardocumentoautomatico_valepedagio> pValePedagio, Transacao pTransacao, LogIncluir plog)
        {
            // Shared by all iterations; each path sets it before it is logged, so no text from an
            // earlier entry is reused.
            string cMensagem = "";
            try
            {
                using (global::Services.WS.ValePedagio.ValePedagio oWSValePedagio = new global::Services.WS.ValePedagio.ValePedagio())
                {
                    oWSValePedagio.Url = cUrlWebService + "DrateVio/EDIWS/IntegracaoValePedagio.asmx";
                    oWSValePedagio.Timeout = 300000;  // 5 Min;

                    // A single repository serves the whole loop; it is only used to look up the
                    // registered vale pedágio behind each queue entry.
                    using (valepedagioRepositorio oValePedagioRepositorio = new valepedagioRepositorio(pTransacao.getContext()))
                    {
                        foreach (gerardocumentoautomatico_valepedagio oValePedagio in pValePedagio)
                        {
                            // Reset for each entry; the finally block reads it to decide whether
                            // to count a failed attempt. Paths that end in continue leave it
                            // false, so their finally runs but changes nothing.
                            bool bErro = false;
                            try
                            {
                                global::Services.WS.ValePedagio.RetornoValePedagio oRetornoValePedagio;

                                // Looks up the registered record by the six keys carried on the
                                // queue entry.
                                var oValePedagioCadastro = oValePedagioRepositorio.Find(oValePedagio.grupo
                                                                    , oValePedagio.empresa
                                                                    , oValePedagio.filial
                                                                    , oValePedagio.unidade
                                                                    , oValePedagio.diferenciadorsequencia
                                                                    , (int)oValePedagio.sequenciadocumento);

                                if (oValePedagioCadastro == null)
                                {
                                    cMensagem = "Processo Abortado! Vale pedágio não encontrado.";
                                    plog.GravarLog(enuTipoLog.Info, this.ToString() + ".ProcessarValePedagio", cMensagem, null, 76
                                                    , oValePedagio.grupo
                                                    , oValePedagio.empresa
                                                    , oValePedagio.filial
                                                    , oValePedagio.unidade
                                                    , oValePedagio.diferenciadorsequencia
                                                    , null
                                                    , oValePedagio.sequenciadocumento);
                                }

                                // An entry whose registered record is not in internal state 1 is
                                // not transmitted. Its queue row gets situacao 2, the same value
                                // written after a successful transmission, and no attempt is
                                // counted.
                                if (oValePedagioCadastro.situacaointerno != 1)
                                {

                                    using (gerardocumentoautomatico_valepedagioRepositorio oGerarDocumentoValePedagio = new gerardocumentoautomatico_valepedagioRepositorio(pTransacao.getContext()))
                                    {
                                        // The queue row is found by its own sequencia plus the
                                        // same keys; if no row matches, nothing is updated and the
                                        // entry is still skipped.
                                        var gdc = oGerarDocumentoValePedagio.Find(oValePedagio.sequencia
                                                                                , oValePedagio.grupo
                                                                                , oValePedagio.empresa
                                                                                , oValePedagio.filial
                                                                                , oValePedagio.unidade
                                                                                , oValePedagio.diferenciadorsequencia
                                                                                , (int)oValePedagio.sequenciadocumento);

                                        if (gdc != null)
                                        {
                                            gdc.situacao = 2;
                                            oGerarDocumentoValePedagio.Atualizar(gdc, "situacao");
                                            oGerarDocumentoValePedagio.SaveAll();
                                        }
                                    }

                                    // continue inside the try still runs the finally block, but
                                    // bErro is false there, so the attempt counter is left alone.
                                    continue;
                                }

                                
                                // Blocking call bounded by the Timeout set above. A timeout, an
                                // HTTP failure or a SOAP fault throws into the per-entry catch,
                                // which counts as a failed attempt.
                                oRetornoValePedagio = oWSValePedagio.Transmitir(oValePedagio.grupo
                                    , oValePedagio.empresa
                                    , oValePedagio.filial
                                    , oValePedagio.unidade
                                    , oValePedagio.diferenciadorsequencia
                                    , (int)oValePedagio.sequenciadocumento);

                                // Only Sucesso closes the entry; every other SituacaoEnvio value
                                // falls through to the error branch below.
                                if (oRetornoValePedagio.SituacaoEnvio == global::Services.WS.ValePedagio.SituacaoRetornoValePedagio.Sucesso)
                                {
                                    cMensagem = oRetornoValePedagio.MensagemCompleta;

                                    plog.GravarLog(enuTipoLog.Info, this.ToString() + ".ProcessarValePedagio", cMensagem, null, 76
                                            , oValePedagio.grupo
                                            , oValePedagio.empresa
                                            , oValePedagio.filial
                                            , oValePedagio.unidade
                                            , oValePedagio.diferenciadorsequencia
                                            , null
                                            , oValePedagio.sequenciadocumento);

                                    // The queue row is read again here through a fresh repository
                                    // on the same context, and marked situacao 2 with only that
                                    // column saved.
                                    using (gerardocumentoautomatico_valepedagioRepositorio oGerarDocumentoValePedagio = new gerardocumentoautomatico_valepedagioRepositorio(pTransacao.getContext()))
                                    {
                                        var gdc = oGerarDocumentoValePedagio.Find(oValePedagio.sequencia
                                                                               , oValePedagio.grupo
                                                                               , oValePedagio.empresa
                                                                               , oValePedagio.filial
                                                                               , oValePedagio.unidade
                                                                               , oValePedagio.diferenciadorsequencia
                                                                               , (int)oValePedagio.sequenciadocumento);

                                        gdc.situacao = 2;
                                        oGerarDocumentoValePedagio.Atualizar(gdc, "situacao");
                                        oGerarDocumentoValePedagio.SaveAll();
                                    }

                                    continue;
                                }

                                // A reply that is not Sucesso is treated like an exception: bErro
                                // makes the finally block count the attempt, and the service's
                                // full message goes to both logs.
                                bErro = true;
                                cMensagem = oRetornoValePedagio.MensagemCompleta;

                                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarValePedagio", cMensagem, null, 76
                                        , oValePedagio.grupo
                                        , oValePedagio.empresa
                                        , oValePedagio.filial
                                        , oValePedagio.unidade
                                        , oValePedagio.diferenciadorsequencia
                                        , null
                                        , oValePedagio.sequenciadocumento);

                                // Besides the general log, the failure is written to the
                                // automatic-document log under the Documento_eletronico routine,
                                // keyed by the same entry fields.
                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro
                                                                , ParametroSistema.CodigoServico
                                                                , 0
                                                                , enuRotinaEmissaoAutomatica.Documento_eletronico
                                                                , this.ToString() + ".ProcessarValePedagio"
                                                                , cMensagem
                                                                , 1
                                                                , 76
                                                                , oValePedagio.grupo
                                                                , oValePedagio.empresa
                                                                , oValePedagio.filial
                                                                , oValePedagio.unidade
                                                                , oValePedagio.diferenciadorsequencia
                                                                , null
                                                                , oValePedagio.sequenciadocumento
                                                                );
                            }
                            catch (Exception ex)
                            {
                                // No message text is passed here; the exception and the Windows
                                // event log names carry the detail.
                                bErro = true;

                                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarValePedagio", null, null, 76
                                        , oValePedagio.grupo
                                        , oValePedagio.empresa
                                        , oValePedagio.filial
                                        , oValePedagio.unidade
                                        , oValePedagio.diferenciadorsequencia
                                        , null
                                        , oValePedagio.sequenciadocumento
                                        , null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);

                                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro
                                                , ParametroSistema.CodigoServico
                                                , 0
                                                , enuRotinaEmissaoAutomatica.Documento_eletronico
                                                , this.ToString() + ".ProcessarValePedagio"
                                                , ex
                                                , 1
                                                , 76
                                                , oValePedagio.grupo
                                                , oValePedagio.empresa
                                                , oValePedagio.filial
                                                , oValePedagio.unidade
                                                , oValePedagio.diferenciadorsequencia
                                                , null
                                                , oValePedagio.sequenciadocumento
                                                );
                            }
                            finally
                            {
                                // A separate try here means a failure while updating the counter
                                // is only logged, and the loop moves on to the next entry.
                                try
                                {
                                    if (bErro == true)
                                    {
                                        using (gerardocumentoautomatico_valepedagioRepositorio oGerarDocumentoValePedagio = new gerardocumentoautomatico_valepedagioRepositorio(pTransacao.getContext()))
                                        {
                                            var gdc = oGerarDocumentoValePedagio.Find(oValePedagio.sequencia
                                                                                    , oValePedagio.grupo
                                                                                    , oValePedagio.empresa
                                                                                    , oValePedagio.filial
                                                                                    , oValePedagio.unidade
                                                                                    , oValePedagio.diferenciadorsequencia
                                                                                    , (int)oValePedagio.sequenciadocumento);
                                            // Example: with QtdMaximaTentativas at 3, a row
                                            // already at 2 fails again, rises to 3, meets the
                                            // limit, and both columns are saved with situacao 3. A
                                            // row at 1 rises to 2 and only tentativatransmitir is
                                            // saved.
                                            gdc.tentativatransmitir += 1;
                                            if (gdc.tentativatransmitir >= QtdMaximaTentativas)
                                            {
                                                gdc.situacao = 3;
                                                oGerarDocumentoValePedagio.Atualizar(gdc, "tentativatransmitir", "situacao");
                                            }
                                            else
                                                oGerarDocumentoValePedagio.Atualizar(gdc, "tentativatransmitir");
                                            oGerarDocumentoValePedagio.SaveAll();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarValePedagio", null, null, 76
                                            , oValePedagio.grupo
                                            , oValePedagio.empresa
                                            , oValePedagio.filial
                                            , oValePedagio.unidade
                                            , oValePedagio.diferenciadorsequencia
                                            , null
                                            , oValePedagio.sequenciadocumento
                                            , null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);

                                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro
                                                    , ParametroSistema.CodigoServico
                                                    , 0
                                                    , enuRotinaEmissaoAutomatica.Documento_eletronico
                                                    , this.ToString() + ".ProcessarValePedagio"
                                                    , ex
                                                    , 1
                                                    , 76
                                                    , oValePedagio.grupo
                                                    , oValePedagio.empresa
                                                    , oValePedagio.filial
                                                    , oValePedagio.unidade
                                                    , oValePedagio.diferenciadorsequencia
                                                    , null
                                                    , oValePedagio.sequenciadocumento
                                                    );
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only reached when the failure lies outside the per-entry block; the whole batch
                // is then abandoned with a single log entry.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarValePedagio", ex, true,EventoWindowsLog, EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Drops finished threads from ControleExecucaoThreadValePedagio. When bNonStop is false,
        /// it also waits for running threads and drops them, so the list ends up empty.
        /// </summary>
        private void RemoveThreadListaValePedagio(LogIncluir plog)
        {
            try
            {
                // The loop runs over a ToList copy, so Remove can change the shared list without
                // breaking the enumeration.
                foreach (ControleEmissao ctl in ControleExecucaoThreadValePedagio.ToList())
                {
                    // Only removals of threads that had already ended are logged, and only when a
                    // log object is given.
                    if (ctl.thrd.IsAlive == false)
                    {

                        if (plog != null)
                        {
                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadValePedagio", ctl.processo, ctl.controle, null, null, null, null, null, null, null, null, "REMOVIDO");
                        }
                        ControleExecucaoThreadValePedagio.Remove(ctl);
                    }
                    else
                    {
                        // With bNonStop true, live threads stay in the list for a later pass. Join
                        // has no timeout, so this call waits as long as the slowest running
                        // thread.
                        if (!bNonStop)
                        {
                            ctl.thrd.Join();
                            ControleExecucaoThreadValePedagio.Remove(ctl);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (plog != null)
                {
                    // An exception stops the loop, so entries not yet visited stay in the list
                    // until the next call.
                    plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThreadValePedagio", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
                }
            }
        }
        #endregion

        #region Processa lote

        /// <summary>
        /// Sends one electronic-document batch and returns null on four paths: the company has no
        /// configuration, the batch was accepted and processed, the call threw, or a later step
        /// threw. It returns the service's message when the batch was rejected, or when it was
        /// accepted with tipodocumento 143.
        /// </summary>
        private string processarLote(Repositorio.Entidades.Repositorios.documentoeletronicolote DocEle, Transacao pTransacao, LogIncluir plog)
        {
            

            // Starts as true so that an exception before the reply is read reaches
            // RegistraQtdDeTentativas at the end as an error.
            bool lErro = true;

            DrateVioVirtual2 oDrateVio = new DrateVioVirtual2();
            oDrateVio.Url = cUrlWebService + "DrateVio/EDIWS/DrateVioVirtual2.asmx";

            // Milliseconds, as the ASMX proxy's Timeout property expects; this is twice the limit
            // used for vale pedágio.
            oDrateVio.Timeout = 600000; //10min
            // The configuration is keyed by grupo and empresa only, and supplies the access key
            // sent with the batch.
            var empresaConfiguracao = new empresa_configuracaoRepositorio(pTransacao.getContext()).Find(DocEle.grupo, DocEle.empresa);

            if (empresaConfiguracao == null)
            {
                string mensagem = string.Format("Grupo: {0}, Empresa: {1} não possui configuração definida.", DocEle.grupo, DocEle.empresa);
                plog.GravarLog(enuTipoLog.Error, ToString() + ".processarLote", mensagem, null, null, null, null, null, null, null, null, null, null, null);
                return null;
            }

            documentoeletronicoloteRepositorio doceleLoteReposity = new documentoeletronicoloteRepositorio(pTransacao.getContext());
            try
            {

                RetornoDrateVioVirtual2 retorno;
                retorno = oDrateVio.EnviarLoteDocumentoEletronicoLote(empresaConfiguracao.chaveacessowebservicedocumentoeletronico
                                                                    , DocEle.grupo
                                                                    , DocEle.empresa
                                                                    , DocEle.uf
                                                                    , DocEle.tipodocumento
                                                                    , DocEle.numerolote);
                // Item1 and Item3 are both handled as accepted; any other value takes the
                // rejection branch.
                if (retorno.SituacaoProcessamento == SituacaoProcessamento.Item1 || retorno.SituacaoProcessamento == SituacaoProcessamento.Item3)
                {
                    // Once this is false, an exception raised later in this branch still reaches
                    // RegistraQtdDeTentativas with false.
                    lErro = false;



                    string cMensagem = string.Format("Retorno do EDIWS método \"EnviarLoteDocumentoEletronicoLote\" paramêtros({0},{1},{2},{3},{4},{5}): ",
"***"
, DocEle.grupo
, DocEle.empresa
, DocEle.uf
, DocEle.tipodocumento
, DocEle.numerolote) + Environment.NewLine + retorno.Mensagem;

                    plog.GravarLog(enuTipoLog.Info, this.ToString() + ".processarLote", cMensagem, null, 158
                            , DocEle.grupo
                            , DocEle.empresa
                            , DocEle.filial
                            , DocEle.unidade
                            , null, DocEle.tipodocumento, DocEle.numerolote
                            , DocEle.uf, null);

                    // This return skips the final RegistraQtdDeTentativas call, so no attempt is
                    // recorded for these batches.
                    if (DocEle.tipodocumento == 143)
                    {
                        //retorna a mensagem de erro sem processar
                        return retorno.Mensagem;
                    }

                    Repositorio.Entidades.Repositorios.documentoeletronicolote doceleLote = null;
                    // The batch is re-read through the context exposed by plog.GravaLog rather
                    // than pTransacao's.
                    using (documentoeletronicoloteRepositorio doceleLoteReposity1 = new documentoeletronicoloteRepositorio(plog.GravaLog))
                    {
                        // Matches on tipodocumento, grupo, empresa, uf and numerolote, then takes
                        // the first result; with no match, doceleLote stays null and nothing more
                        // happens.
                        doceleLote = doceleLoteReposity1.Get(x => x.tipodocumento == DocEle.tipodocumento
                                                                && x.grupo == DocEle.grupo
                                                                && x.empresa == DocEle.empresa
                                                                && x.uf == DocEle.uf
                                                                && x.numerolote == DocEle.numerolote).ToList().FirstOrDefault();

                    }

                    if (doceleLote != null)
                    {
                        // processarRetornoEnvioLote only runs for a re-read row with situacao 2,
                        // and receives the configuration already loaded plus a false flag.
                        if (doceleLote.situacao == 2)
                            processarRetornoEnvioLote(doceleLote, empresaConfiguracao, pTransacao, plog, false);
                    }
                }
                else
                {
                    string cMensagem = string.Format("Retorno do EDIWS método \"EnviarLoteDocumentoEletronicoLote\" paramêtros({0},{1},{2},{3},{4},{5}): ",
"***"
, DocEle.grupo
, DocEle.empresa
, DocEle.uf
, DocEle.tipodocumento
, DocEle.numerolote) + Environment.NewLine + retorno.Mensagem;

                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".processarLote", cMensagem, null, 158
                            , DocEle.grupo
                            , DocEle.empresa
                            , DocEle.filial
                            , DocEle.unidade
                            , null, DocEle.tipodocumento, DocEle.numerolote
                            , DocEle.uf, null);

                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro
                                                    , ParametroSistema.CodigoServico
                                                    , 0
                                                    , enuRotinaEmissaoAutomatica.Documento_eletronico
                                                    , this.ToString() + ".processarLote"
                                                    , cMensagem
                                                    , (int)DocEle.usuario
                                                    , 158
                                                    , DocEle.grupo
                                                    , DocEle.empresa
                                                    , DocEle.filial
                                                    , DocEle.unidade
                                                    , DocEle.tipodocumento
                                                    , null
                                                    , DocEle.numerolote
                                                    , DocEle.uf
                                                    );

                    // On rejection the attempt is recorded here with lErro still true. The return
                    // below skips the call after the finally, so the attempt is counted once.
                    RegistraQtdDeTentativas(lErro, pTransacao, plog, DocEle);


                    return retorno.Mensagem;
                }

            }
            catch (Exception ex)
            {
                // Only the service URL goes into the message text; the exception object goes to
                // the general log only. The automatic-document log gets just this URL text.
                string cMensagem = string.Format("Url WebService: {0},", oDrateVio.Url);

                // Logged as a Warning in the general log, although the automatic-document log
                // records it as Erro.
                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".processarLote", cMensagem, null, 158
                        , DocEle.grupo
                        , DocEle.empresa
                        , DocEle.filial
                        , DocEle.unidade
                        , null, DocEle.tipodocumento, DocEle.numerolote
                        , DocEle.uf, null, null, null
                        , ex, EventoWindowsLog, EventoWindowsFonte);

                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro
                                                , ParametroSistema.CodigoServico
                                                , 0
                                                , enuRotinaEmissaoAutomatica.Documento_eletronico
                                                , this.ToString() + ".processarLote"
                                                , cMensagem
                                                , (int)DocEle.usuario
                                                , 158
                                                , DocEle.grupo
                                                , DocEle.empresa
                                                , DocEle.filial
                                                , DocEle.unidade
                                                , DocEle.tipodocumento
                                                , null
                                                , DocEle.numerolote
                                                , DocEle.uf
                                                );
            }
            finally
            {
                // Runs on the try paths, including the early returns, so the proxy and the batch
                // repository are released.
                oDrateVio.Dispose();
                doceleLoteReposity.Dispose();
            }

            RegistraQtdDeTentativas(lErro, pTransacao, plog, DocEle);

            return null;
        }
        
        #endregion

    }
}
