/*
 * Generates inbound invoices automatically and works through two request queues for them.
 * ProcessarNotaFiscalEntrada reads recent recipient-manifestation records and groups them by
 * grupo, empresa and filial. For each group it loads the branch parameters, then calls the
 * database function fnc_dratevioi_notafiscalentrada_buscarxml with "BUSCAR" for every record and
 * logs the result. ThreadNotaFiscalEntradaFilaEmissao loops while bNonStop. On each pass it opens
 * a fresh Transacao with a LogIncluir bound to it, runs the emission queue and then the exclusion
 * queue. Both queues read xmlemissaonotafiscalentrada rows and write their status back through
 * situacaoemissao, situacaoexcluir and mensagem; ThreadNFWMS repeats the same loop shape for
 * ProcessarNFWMS.
 */
using DrateVio.Tools.Helpers;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Funcoes;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades;
using Repositorio.Entidades.Funcoes;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml.Xsl;

namespace Repositorio.Services.GerarDocumentoAutomatico
{
    public partial class GerarDocumentoAutomatico
    {
        #region Nota Fiscal Entrada
        /// <summary>
        /// Handles one grupo and empresa. Errors are logged, never thrown. A failure on one
        /// document is caught inside the inner loop, so the remaining documents still run. Anything
        /// that escapes the outer try, such as the initial query, is logged with code 1 and ends
        /// the call.
        /// </summary>
        public void ProcessarNotaFiscalEntrada(int pGrupo, int pEmpresa, Repositorio.DAL.Contexto.Transacao pTransacao, Repositorio.Services.Maintenance.LogIncluir plog)
        {
            try
            {
                // The cutoff is now minus the configured day count, time of day included. For
                // example, with DiaAnteriorGerarDocumento = 5 at noon on the 10th, records from
                // noon on the 5th onward are read.
                DateTime DataBuscarDoc = DateTime.Now.AddDays(-(ParametroSistema.DiaAnteriorGerarDocumento));
                // ToList runs the query once, so the grouping below is done in memory over a fixed
                // list.
                List<Repositorio.Entidades.Repositorios.manifestacaodestinatario> lstDocNF = new Repositorio.DAL.Repositorios.manifestacaodestinatarioRepositorio(pTransacao.getContext()).BuscarDocumentoGerar(pGrupo, pEmpresa, DataBuscarDoc).ToList();

                // Grouping by grupo, empresa and filial means the branch parameter row is looked
                // up once per branch rather than once per document.
                var lstDocNFAgrupada = lstDocNF.GroupBy(x => new { x.grupo, x.empresa, x.filial }).Select(y => new { Grupo = y.Key.grupo, Empresa = y.Key.empresa, Filial = y.Key.filial, listDoc = y });

                foreach (var gef in lstDocNFAgrupada)
                {
                    // This repository is built from plog.GravaLog rather than from the transaction
                    // context, and it is disposed when each branch group finishes.
                    using (Repositorio.DAL.Repositorios.manifestacaodestinatario_parametroRepositorio rParametro = new Repositorio.DAL.Repositorios.manifestacaodestinatario_parametroRepositorio(plog.GravaLog))
                    {
                        Repositorio.Entidades.Repositorios.manifestacaodestinatario_parametro rDoc_Parametro = rParametro.Get(x => x.grupo == gef.Grupo && x.empresa == gef.Empresa && x.filial == gef.Filial).FirstOrDefault();
                        // A branch with no parameter row is skipped entirely. Its documents are
                        // neither processed nor logged.
                        if (rDoc_Parametro == null)
                            continue;
                        // The unit defaults to 1 when unidadeimportacaonotafiscalentrada is null.
                        int iUnidade = 1;
                        if (rDoc_Parametro.unidadeimportacaonotafiscalentrada != null)
                            iUnidade = (int)rDoc_Parametro.unidadeimportacaonotafiscalentrada;

                        foreach (Repositorio.Entidades.Repositorios.manifestacaodestinatario rManDest in gef.listDoc)
                        {
                            // Each document has its own try, so an exception here moves on to the
                            // next document instead of abandoning the branch.
                            try
                            {
                                using (Repositorio.DAL.Funcoes.fnc_dratevioi_notafiscalentrada_buscarxmlFuncao f = new Repositorio.DAL.Funcoes.fnc_dratevioi_notafiscalentrada_buscarxmlFuncao(pTransacao.getContext()))
                                {
                                    // Passes the branch unit, the access key, the configured
                                    // issuing user, the action "BUSCAR" and the manifestation
                                    // sequence. The result carries erro and mensagem and, when an
                                    // invoice was produced, its numero, serie, participant code
                                    // and emission date.
                                    Repositorio.Entidades.Funcoes.fnc_dratevioi_notafiscalentrada_buscarxml rDrateVioiNF = f.Executar(rManDest.grupo, rManDest.empresa, rManDest.filial, iUnidade
                                                                                                                                                                    , rManDest.chaveacesso
                                                                                                                    , rDoc_Parametro.notafiscalentradaautomaticousuarioemissor
                                                                                                                    , "BUSCAR"
                                                                                                                    , rManDest.sequencia);

                                    if (rDrateVioiNF.erro)
                                    {
                                        // The log text echoes the call's identifying arguments,
                                        // followed by the message the function returned.
                                        string sErroRetorno = string.Format("Retorno método \"fnc_dratevioi_notafiscalentrada_buscarxml\" paramêtros({0},{1},{2},{3},'{4}',{5},'{6}',{7}): ", rManDest.grupo, rManDest.empresa, rManDest.filial, iUnidade
                                                                                                                                , rManDest.chaveacesso
                                                                                                                , 1
                                                                                                                , "BUSCAR"
                                                                                                                , rManDest.sequencia) + rDrateVioiNF.mensagem;

                                        // Even with erro set, a nonzero numero means an invoice
                                        // number came back, so the warning is tied to that invoice
                                        // under code 1. With numero null or 0 it is logged under
                                        // code 141 against the branch, unit and manifestation
                                        // sequence instead.
                                        if (rDrateVioiNF.numero != null && rDrateVioiNF.numero != 0)
                                        {
                                            plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarNotaFiscalEntrada"
                                                , sErroRetorno, rDrateVioiNF.exceptioncontext
                                                , 1
                                                , rDrateVioiNF.grupo, rDrateVioiNF.empresa
                                                , null, null, null
                                                , rDrateVioiNF.serie, rDrateVioiNF.numero != null ? (long?)rDrateVioiNF.numero : null
                                                , rDrateVioiNF.cnpjcpfcodigo, rDrateVioiNF.dtemissao
                                                , null, rManDest.sequencia);
                                        }
                                        else
                                        {
                                            plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarNotaFiscalEntrada"
                                                , sErroRetorno, rDrateVioiNF.exceptioncontext
                                                , 141 //141 - Alguma rotina para gerar o documento não nota
                                                , rManDest.grupo, rManDest.empresa
                                                , rManDest.filial, iUnidade, null, null
                                                , rManDest.sequencia, null
                                                , null, null);
                                        }
                                    }
                                    else
                                    {
                                        string sErroRetorno = string.Format("Retorno método \"fnc_dratevioi_notafiscalentrada_buscarxml\" paramêtros({0},{1},{2},{3},'{4}',{5},'{6}',{7}): ", rManDest.grupo, rManDest.empresa, rManDest.filial, iUnidade
                                                                                                                                , rManDest.chaveacesso
                                                                                                                , 1
                                                                                                                , "BUSCAR"
                                                                                                                , rManDest.sequencia) + rDrateVioiNF.mensagem;

                                        // On success the same kind of message is logged at Debug
                                        // level against the generated invoice, so every processed
                                        // document leaves a trace.
                                        plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarNotaFiscalEntrada"
                                            , sErroRetorno, rDrateVioiNF.exceptioncontext
                                            , 1
                                            , rDrateVioiNF.grupo, rDrateVioiNF.empresa
                                            , null, null, null
                                            , rDrateVioiNF.serie, rDrateVioiNF.numero != null ? (long?)rDrateVioiNF.numero : null
                                            , rDrateVioiNF.cnpjcpfcodigo, rDrateVioiNF.dtemissao
                                            , null, rManDest.sequencia);
                                    }

                                }
                            }
                            catch (Exception err)
                            {
                                // An unexpected exception for one document is logged at Error with
                                // code 141. The exception object and the Windows event-log
                                // settings are passed with it, and the loop continues.
                                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarNotaFiscalEntrada"
                                            , null, null
                                            , 141 //141 - Alguma rotina para gerar o documento não nota
                                            , rManDest.grupo, rManDest.empresa
                                            , rManDest.filial, rManDest.unidade, null, null
                                            , rManDest.sequencia, null
                                            , null, null
                                            , null, err, EventoWindowsLog, EventoWindowsFonte);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Reached only for failures outside the per-document try, such as the initial
                // query, the grouping or the parameter lookup. These are logged under code 1
                // against the grupo and empresa only.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarNotaFiscalEntrada"
                                        , null, null
                                        , 1 //Falha no processamento
                                        , pGrupo, pEmpresa
                                        , null, null, null, null
                                        , null, null
                                        , null, null
                                        , null, err, EventoWindowsLog, EventoWindowsFonte);
            }
        }       

        /// <summary>
        /// Each pass uses a new Transacao, and the procedure log is attached before any work
        /// starts. Emission runs before exclusion in the same transaction. Rows that emission moves
        /// out of status 1 and saves can therefore be selected by the exclusion query in that same
        /// pass, if their situacaoexcluir is 1 or 2.
        /// </summary>
        private void ThreadNotaFiscalEntradaFilaEmissao()
        {
            try
            {
                while (bNonStop)
                {
                    using (var t = new Transacao())
                    {
                        Repositorio.Services.Maintenance.LogIncluir plog = new Repositorio.Services.Maintenance.LogIncluir(Repositorio.Services.Maintenance.Enums.enuCodigoServico.Pelvivio_Doc, EventoWindowsLog, EventoWindowsFonte, t.getContext());
                        t.SetProcedureLog(plog.GravaLog);

                        ProcessarNotaFiscalEntradaFilaEmissao(t, plog);

                        ProcessarNotaFiscalEntradaFilaEmissaoExclusao(t, plog);
                    }

                    // When the queue feature is disabled, the loop ends after completing one pass
                    // and the thread finishes. Re-enabling the parameter later does not restart it
                    // from here.
                    if (!ParametroSistema.HabilitarFilaNotaFiscalEntrada)
                        break;

                    // Sleeps only while still running, so a stop request does not have to wait out
                    // the interval. The wait comes from BuscaTempoPadrao applied to
                    // TempoPadraoProcessamentoFilaNFEntrada.
                    if (bNonStop)
                        Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamentoFilaNFEntrada));
                }
            }
            catch (Exception erro)
            {
                // Any exception that escapes a pass ends the whole loop. It is written straight to
                // the Windows event log, because the transaction-bound logger is already out of
                // scope here.
                Repositorio.Util.EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, erro);
            }
        }

        /// <summary>
        /// Selects emission requests still pending (situacaoemissao 1) with dtinc at or after the
        /// cutoff, oldest first, and processes each one in turn. Each item catches its own
        /// exceptions, so only query failures reach the catch below.
        /// </summary>
        public void ProcessarNotaFiscalEntradaFilaEmissao(Repositorio.DAL.Contexto.Transacao pTransacao, Repositorio.Services.Maintenance.LogIncluir plog)
        {
            try
            {
                using (Repositorio.DAL.Repositorios.xmlemissaonotafiscalentradaRepositorio rXmlEmi = new Repositorio.DAL.Repositorios.xmlemissaonotafiscalentradaRepositorio(pTransacao.getContext()))
                {
                    // Requests older than the cutoff stay at status 1 and are no longer picked up
                    // by this query.
                    DateTime dtInclusaoFiltro = DateTime.Now.AddDays(-(ParametroSistema.DiaAnteriorGerarDocumento));

                    List<Repositorio.Entidades.Repositorios.xmlemissaonotafiscalentrada> lst =
                    (
                        from x in rXmlEmi.Get(x => x.dtinc >= dtInclusaoFiltro && x.situacaoemissao == 1)
                        orderby x.dtinc
                        select x
                    ).ToList();

                    foreach (Repositorio.Entidades.Repositorios.xmlemissaonotafiscalentrada rXmlEmi_item in lst)
                    {
                        ProcessarNotaFiscalEntradaFilaEmissao_ChaveAcesso(rXmlEmi_item, pTransacao, plog);
                    }
                }
            }
            catch (Exception err)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarNotaFiscalEntradaFilaEmissao", err, true, EventoWindowsLog, EventoWindowsFonte);
            }
        }

        /// <summary>
        /// First resolves the access key into grupo, empresa, filial and unidade. It then calls the
        /// buscarxml function with those ids and the requesting user. Status 3 is written when the
        /// key lookup fails or no invoice number comes back; status 2 is written when a nonzero
        /// numero comes back. The function's message is stored in both cases.
        /// </summary>
        public void ProcessarNotaFiscalEntradaFilaEmissao_ChaveAcesso(Repositorio.Entidades.Repositorios.xmlemissaonotafiscalentrada pXmlEmi, Repositorio.DAL.Contexto.Transacao pTransacao, Repositorio.Services.Maintenance.LogIncluir plog)
        {
            try
            {
                Repositorio.DAL.Repositorios.xmlemissaonotafiscalentradaRepositorio rXmlEmi = new Repositorio.DAL.Repositorios.xmlemissaonotafiscalentradaRepositorio(pTransacao.getContext());
                Repositorio.Entidades.Repositorios.xmlemissaonotafiscalentrada rXmlEmi_Alterar = null;

                using (Repositorio.DAL.Funcoes.fnc_chaveacesso_buscargefuFuncao f1 = new DAL.Funcoes.fnc_chaveacesso_buscargefuFuncao(pTransacao.getContext()))
                {
                    fnc_chaveacesso_buscargefu rChaveAcesso = f1.Executar(pXmlEmi.chaveacesso);

                    if (rChaveAcesso.erro)
                    {
                        // The row is reloaded by sequencia, and only situacaoemissao and mensagem
                        // are named in the update. The other columns are therefore not written
                        // from the pXmlEmi instance passed in.
                        rXmlEmi_Alterar = rXmlEmi.Find(pXmlEmi.sequencia);
                        rXmlEmi_Alterar.situacaoemissao = 3;
                        rXmlEmi_Alterar.mensagem = rChaveAcesso.mensagem;

                        rXmlEmi.Atualizar(rXmlEmi_Alterar, "situacaoemissao", "mensagem");

                        rXmlEmi.SaveAll();
                        rXmlEmi.Dispose();

                        return;
                    }

                    using (Repositorio.DAL.Funcoes.fnc_dratevioi_notafiscalentrada_buscarxmlFuncao f = new Repositorio.DAL.Funcoes.fnc_dratevioi_notafiscalentrada_buscarxmlFuncao(pTransacao.getContext()))
                    {
                        // The casts to int need the key lookup to have filled all four ids
                        // whenever erro is false. A null value would throw
                        // InvalidOperationException and land in the catch below, leaving the row
                        // unchanged.
                        Repositorio.Entidades.Funcoes.fnc_dratevioi_notafiscalentrada_buscarxml rDrateVioiNF = f.Executar( 
                            (int)rChaveAcesso.grupo, (int)rChaveAcesso.empresa, (int)rChaveAcesso.filial,
                            (int)rChaveAcesso.unidade,
                            pXmlEmi.chaveacesso, 
                            pXmlEmi.codigousuario,
                            "BUSCAR",
                            pXmlEmi.sequencia);
                        
                        rXmlEmi_Alterar = rXmlEmi.Find(pXmlEmi.sequencia);
                        // For example, numero 1234 gives 2, while numero null or 0 gives 3, even
                        // when the function reported no error.
                        rXmlEmi_Alterar.situacaoemissao = (rDrateVioiNF.numero != null && rDrateVioiNF.numero != 0) ? 2 : 3;
                        rXmlEmi_Alterar.mensagem = rDrateVioiNF.mensagem;

                        rXmlEmi.Atualizar(rXmlEmi_Alterar, "situacaoemissao", "mensagem");

                        rXmlEmi.SaveAll();
                        rXmlEmi.Dispose();
                    }
                }
            }
            catch (Exception err)
            {
                // If the exception occurs before the status update, the row stays at
                // situacaoemissao 1. It is then selected again on the next pass, as long as it is
                // still within the cutoff.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarNotaFiscalEntradaFilaEmissao_ChaveAcesso"
                            , null, null
                            , null
                            , null, null
                            , null, null, null, null
                            , pXmlEmi.sequencia, null
                            , null, pXmlEmi.chaveacesso
                            , null, err, EventoWindowsLog, EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Selects rows no longer pending emission (situacaoemissao other than 1) whose
        /// situacaoexcluir is 1 or 2 and whose dtinc is within the cutoff, oldest first. Each row
        /// goes to the per-item routine, which logs its own failures.
        /// </summary>
        public void ProcessarNotaFiscalEntradaFilaEmissaoExclusao(Repositorio.DAL.Contexto.Transacao pTransacao, Repositorio.Services.Maintenance.LogIncluir plog)
        {
            try
            {
                Repositorio.DAL.Repositorios.xmlemissaonotafiscalentradaRepositorio rXmlEmi = new Repositorio.DAL.Repositorios.xmlemissaonotafiscalentradaRepositorio(pTransacao.getContext());

                DateTime dtInclusaoFiltro = DateTime.Now.AddDays(-(ParametroSistema.DiaAnteriorGerarDocumento));

                List<Repositorio.Entidades.Repositorios.xmlemissaonotafiscalentrada> lst =
                (
                    from x in rXmlEmi.Get(x => x.dtinc >= dtInclusaoFiltro && x.situacaoemissao != 1 && new List<int>() { 1, 2 }.Contains(x.situacaoexcluir))
                    orderby x.dtinc
                    select x
                ).ToList();

                foreach (Repositorio.Entidades.Repositorios.xmlemissaonotafiscalentrada rXmlEmi_item in lst)
                    ProcessarNotaFiscalEntradaFilaEmissao_Exclusao(rXmlEmi_item, pTransacao, plog);

                rXmlEmi.Dispose();
            }
            catch (Exception err)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarNotaFiscalEntradaFilaEmissaoExclusao", err, true, EventoWindowsLog, EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Calls the exclusion function with the requesting user and the row sequence. If it
        /// reports erro, a Warning is logged and the row is reloaded and marked situacaoexcluir 2
        /// with the function's message. On success only a Debug entry is written, and this method
        /// changes no row.
        /// </summary>
        public void ProcessarNotaFiscalEntradaFilaEmissao_Exclusao(Repositorio.Entidades.Repositorios.xmlemissaonotafiscalentrada pXmlEmi, Repositorio.DAL.Contexto.Transacao pTransacao, Repositorio.Services.Maintenance.LogIncluir plog)
        {
            try
            {
                Repositorio.Entidades.Funcoes.fnc_xmlemissaonotafiscalentrada_processar_exclusao rXmlEmiProcessar = 
                    new Repositorio.DAL.Funcoes.fnc_xmlemissaonotafiscalentrada_processar_exclusaoFuncao(pTransacao.getContext()).Executar(pXmlEmi.codigousuario, pXmlEmi.sequencia);

                // The function's message is prefixed with a fixed error text for the log. The raw
                // message, without the prefix, is what gets stored on the row.
                if (rXmlEmiProcessar.erro)
                {
                    string sErroRetorno = string.Format("Ocorreu um erro: {0}", rXmlEmiProcessar.mensagem);

                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarNotaFiscalEntradaFilaEmissao_Exclusao"
                                    , sErroRetorno, null, null
                                    , null, null, null, null
                                    , null, null
                                    , pXmlEmi.sequencia, null, null, pXmlEmi.chaveacesso);

                    Repositorio.DAL.Repositorios.xmlemissaonotafiscalentradaRepositorio rXmlEmi = new Repositorio.DAL.Repositorios.xmlemissaonotafiscalentradaRepositorio(pTransacao.getContext());

                    Repositorio.Entidades.Repositorios.xmlemissaonotafiscalentrada rXmlEmi_Alterar = rXmlEmi.Find(pXmlEmi.sequencia);
                    // Only situacaoexcluir and mensagem are named in the update, so
                    // situacaoemissao on the reloaded row keeps its value.
                    rXmlEmi_Alterar.situacaoexcluir = 2;
                    rXmlEmi_Alterar.mensagem = rXmlEmiProcessar.mensagem;

                    rXmlEmi.Atualizar(rXmlEmi_Alterar, "situacaoexcluir", "mensagem");

                    rXmlEmi.SaveAll();
                    rXmlEmi.Dispose();
                }
                else
                {
                    string sErroRetorno = string.Format("{0}", rXmlEmiProcessar.mensagem);

                    plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ProcessarNotaFiscalEntradaFilaEmissao_Exclusao"
                                    , sErroRetorno, null, null
                                    , null, null, null, null
                                    , null, null
                                    , pXmlEmi.sequencia, null, null, pXmlEmi.chaveacesso);
                }
            }
            catch (Exception err)
            {
                // An exception here is logged against the row sequence and access key. The row's
                // status is left as it was.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarNotaFiscalEntradaFilaEmissao_Exclusao"
                            , null, null
                            , null
                            , null, null
                            , null, null, null, null
                            , pXmlEmi.sequencia, null
                            , null, pXmlEmi.chaveacesso
                            , null, err, EventoWindowsLog, EventoWindowsFonte);
            }

        }
        #endregion

        /// <summary>
        /// Runs ProcessarNFWMS for a fixed grupo and empresa, using a new transaction and logger on
        /// each pass. Unlike the emission-queue loop, no parameter check ends it, so it runs until
        /// bNonStop turns false or an exception escapes. It sleeps between passes for the interval
        /// derived from TempoPadraoProcessamentoWms.
        /// </summary>
        private void ThreadNFWMS(int pGrupo, int pEmpresa)
        {
            try
            {
                while (bNonStop)
                {
                    using (var t = new Transacao())
                    {
                        Repositorio.Services.Maintenance.LogIncluir plog = new Repositorio.Services.Maintenance.LogIncluir(Repositorio.Services.Maintenance.Enums.enuCodigoServico.Pelvivio_Doc, EventoWindowsLog, EventoWindowsFonte, t.getContext());
                        t.SetProcedureLog(plog.GravaLog);

                        ProcessarNFWMS(pGrupo, pEmpresa, t, plog);
                    }

                    if (bNonStop)
                        Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamentoWms));
                }
            }
            catch (Exception erro)
            {
                // An escaping exception stops this worker for good and is recorded only in the
                // Windows event log.
                Repositorio.Util.EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, System.Diagnostics.EventLogEntryType.Error, erro);
            }
        }
    }
}
