/*
 * Runs background workers that drain database queues of electronic documents: XML copies saved to
 * folders or zipped and uploaded over FTP, PDF copies written to disk, download-request (SAC)
 * files stored back in their rows, and storage-synchronization records sent to a web service.
 * ExecutarProcedimento loads or reloads ParametroSistema and starts each enabled worker once,
 * keyed in ControleExecucaoThread. Every worker loops with a fresh Transacao and LogIncluir per
 * pass, sleeps between passes and stops when its flag turns off. The SAC worker spawns its own
 * child threads, tracked in ControleExecucaoThreadSAC. Rows advance through numeric status
 * columns, and MarcarItemFilaGerado closes distribution-queue rows.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Funcoes;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Funcoes;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.PelvivioProc;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Repositorio.Services.PelvivioXmlDistribuicao
{
    /// <summary>
    /// Holds the worker state: the two thread registries, the shared parameter object and its load
    /// time. The worker methods need ParametroSistema set first. ExecutarProcedimento creates it on
    /// its first call, and because the field is public a caller may also assign it.
    /// </summary>
    public class CopiaXmlDistribuicao
    {
        /// <summary>
        /// Registry of the top-level worker threads started by ExecutarProcedimento. An entry is
        /// found by its processo and controle pair. RemoveThreadLista drops entries whose thread
        /// has ended, and that is what lets a stopped worker be started again on a later call.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThread = new List<ControleEmissao>();
        /// <summary>
        /// Registry of the SAC child threads. It holds one entry with processo "XML" and controle
        /// "XML", plus one "PDF" entry per download request id. It is read and changed only by
        /// ExecutarProcedimentoSAC and RemoveThreadListaSAC.
        /// </summary>
        private List<ControleEmissao> ControleExecucaoThreadSAC = new List<ControleEmissao>();
        /// <summary>
        /// Stop signal for the SAC loop. Setting it to false ends that loop after the current pass,
        /// and after any sleep already under way. It also makes RemoveThreadListaSAC join the child
        /// threads still running instead of only dropping finished ones. The other workers do not
        /// read it.
        /// </summary>
        public bool bNonStop = true;

        /// <summary>
        /// Event log name and source, passed to every LogIncluir and to EventoWindows.GravarEvento,
        /// which records errors that escape a worker's loop.
        /// </summary>
        private static String EventoWindowsLog = "Pelvivio_XMLDistribuicaoService";
        private static String EventoWindowsFonte = "ServicoCopiaXMLDistribuicao";

        /// <summary>
        /// Registry entry for one running thread. processo names the kind of work, and controle
        /// tells apart instances of the same kind, such as the download request id for SAC PDF
        /// threads. dtexecucao is the time the thread was started.
        /// </summary>
        private class ControleEmissao
        {
            public String processo { get; set; }
            public String controle { get; set; }
            public DateTime dtexecucao { get; set; }
            public Thread thrd { get; set; }
        }

        /// <summary>
        /// Result of producing one XML. tipo is set to 1 by SalvarXMLEmissao and to 2 by
        /// SalvarXMLCancelamento. sucesso starts true and turns false only when an exception is
        /// caught; mensagem then holds the full error text. sequenciaFila carries the
        /// distribution-queue key so EnviarFTP or MarcarItemFilaGerado can close the right row.
        /// </summary>
        private class RetornoXml
        {
            public Boolean sucesso { get; set; }
            public String mensagem { get; set; }
            public int tipo { get; set; }
            public int tipodocumento { get; set; }
            public String chaveacesso { get; set; }
            public String nomeArquivoXml { get; set; }
            public XmlDocument xmldistribuicao { get; set; }
            public long sequenciaFila { get; set; }
        }

        /// <summary>
        /// Time ParametroSistema was last loaded. ExecutarProcedimento compares it with
        /// TempoPadraoParametrosRecarregar to decide when to reload.
        /// </summary>
        private DateTime dtHoraCarregamentoParametro;
        /// <summary>
        /// Service parameters shared by every worker thread. Workers read their flags at the end of
        /// each pass. A reload in ExecutarProcedimento that turns a flag off therefore stops that
        /// worker after its current pass.
        /// </summary>
        public Pelvivio_XMLDISTRIBUICAOService ParametroSistema;

        #region "Processamento Armazenamento XML Sincronização"
        /// <summary>
        /// Worker loop for storage synchronization. Each pass opens its own Transacao and logger,
        /// so a failed pass carries nothing into the next. The flag is checked after the pass, so
        /// one pass runs before any stop. An exception that escapes ends the thread; on its next
        /// call, ExecutarProcedimento prunes the dead entry through RemoveThreadLista and starts a
        /// new thread.
        /// </summary>
        private void ThreadArmazenamentoSincronizacao()
        {
            try
            {
                while (true)
                {
                    using (Transacao pTransacao = new Transacao())
                    {
                        LogIncluir plog = new LogIncluir(enuCodigoServico.Pelvivio_XMLDISTRIBUICAOService, EventoWindowsLog, EventoWindowsFonte, pTransacao.getContext());
                        pTransacao.SetProcedureLog(plog.GravaLog);
                        ExecutarProcedimentoArmazenamentoSincronizacao(pTransacao, plog);
                    }

                    if (!ParametroSistema.processarSincronizacaoArmazenamento)
                        break;
                    else
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoSincronizacaoArmazenamento));
                }
            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Sends every storage-synchronization row with situacao 1 to the web service whose base
        /// address comes from the first aboutjetclass row. Rows are loaded into a list first and
        /// then sent one by one. An error flag or exception on one row is logged with the row id as
        /// key, and the loop moves on. This method does not change the rows' situacao itself.
        /// </summary>
        public void ExecutarProcedimentoArmazenamentoSincronizacao(Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                String UrlWS = null;
                using (aboutjetclassRepositorio paboutjetclassRepositorio = new aboutjetclassRepositorio(pTransacao.getContext()))
                {
                    var xaboutjetclass = paboutjetclassRepositorio.GetAll().FirstOrDefault();
                    if (xaboutjetclass != null)
                        UrlWS = xaboutjetclass.urlwsimpressao;
                }

                // Without an address nothing can be sent, so the pass stops with a warning and is
                // tried again on the next loop.
                if (String.IsNullOrEmpty(UrlWS))
                {
                    var mensagem = "Processo Abortado! Não foi possível determinar a url do DratevioIWS";
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ExecutarProcedimentoArmazenamentoSincronizacao", mensagem);
                    return;
                }
                else
                {
                    // Ensures the base address ends in a slash, so a value ending in "ws" becomes
                    // "ws/" before TransmitirDratevioIWS gets it. Substring here needs a non-empty
                    // string, which the check above guarantees.
                    if (UrlWS.Substring(UrlWS.Length - 1, 1) != "/")
                        UrlWS = UrlWS + "/";
                }

                using (armazenamentosincronizacaoRepositorio parmazenamentosincronizacaoRepositorio = new armazenamentosincronizacaoRepositorio(pTransacao.getContext()))
                {
                    foreach (var xarmazenamentosincronizacao in parmazenamentosincronizacaoRepositorio.Get(x => x.situacao == 1).ToList())
                    {
                        try
                        {
                            var pRetorno = TransmitirDratevioIWS(xarmazenamentosincronizacao.id, UrlWS);
                            if (pRetorno.erro)
                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ExecutarProcedimentoArmazenamentoSincronizacao.TransmitirWS", pRetorno.mensagem, Bkey: xarmazenamentosincronizacao.id.ToString());
                        }
                        catch (Exception ex)
                        {
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoArmazenamentoSincronizacao.TransmitirWS", e: ex, Bkey: xarmazenamentosincronizacao.id.ToString(), EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoArmazenamentoSincronizacao", e: ex, EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Runs the asynchronous web-service call synchronously. Wait blocks this worker thread
        /// until the task ends, and a failure inside the task surfaces as an AggregateException,
        /// which the caller's per-row catch logs.
        /// </summary>
        public DratevioIWS.retornoWSDratevioIWS TransmitirDratevioIWS(long pID, String pUrlWS)
        {
            DratevioIWS pDratevioIWS = new DratevioIWS();
            var task = pDratevioIWS.WebServiceDratevioIWS(pID, pUrlWS);
            task.Wait();
            return task.Result;
        }
        #endregion

        #region "Processamento Cópia PDF"
        /// <summary>
        /// Worker loop for PDF copies, with the same pattern as the storage loop: one Transacao and
        /// logger per pass, PDF_Salvar checked after the pass, then a sleep of
        /// TempoPadraoProcessamento minutes.
        /// </summary>
        public void ThreadCopiaPDF()
        {
            try
            {
                while (true)
                {
                    using (Transacao pTransacao = new Transacao())
                    {
                        LogIncluir plog = new LogIncluir(enuCodigoServico.Pelvivio_XMLDISTRIBUICAOService, EventoWindowsLog, EventoWindowsFonte, pTransacao.getContext());
                        pTransacao.SetProcedureLog(plog.GravaLog);
                        ExecutarProcedimentoCopiaPDF(pTransacao, plog);
                    }

                    if (!ParametroSistema.PDF_Salvar)
                        break;
                    else
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamento));
                }
            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Processes every distribution-queue row whose situacaopdf is 1, lowest sequencia first.
        /// The rows are materialized with ToList before the loop, so status changes made by
        /// ProcessarCopiaPDF do not disturb the enumeration. ProcessarCopiaPDF catches per row, so
        /// one bad row does not stop the rest.
        /// </summary>
        public void ExecutarProcedimentoCopiaPDF(Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                PelvivioProc.PelvivioProc PelvivioProc = new PelvivioProc.PelvivioProc();

                using (filaxmldistribuicaoRepositorio pfilaxmldistribuicaoRepositorio = new filaxmldistribuicaoRepositorio(pTransacao.getContext()))
                {
                    foreach (var item in pfilaxmldistribuicaoRepositorio.Get(x => x.situacaopdf == 1).OrderBy(x => x.sequencia).ToList())
                    {
                        ProcessarCopiaPDF(item, PelvivioProc, pTransacao, plog);
                    }
                }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoPDF", e: ex, EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Writes the PDF of one queued document to the configured folder. It copies the row's keys
        /// into an fnc_avaproc_filaemail request, checks a chain of preconditions, works out the
        /// emitter and client folder names, asks PelvivioProc.GerarPDF for the file and writes it.
        /// On success situacaopdf becomes 2 through MarcarItemFilaGerado; when generation returns
        /// null it becomes 3. Each precondition failure only logs a warning and returns, leaving
        /// situacaopdf at 1 so the row is picked up again next pass.
        /// </summary>
        public void ProcessarCopiaPDF(filaxmldistribuicao pFilaXmlDistribuicao, PelvivioProc.PelvivioProc pPelvivioProc, Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                fnc_avaproc_filaemail pPelvivioProcFilaEmail = new fnc_avaproc_filaemail();
                unidade_parametro pUnidadeParametro = new unidade_parametro();

                pPelvivioProcFilaEmail.tipodocumento = (int)pFilaXmlDistribuicao.tipodocumento;
                pPelvivioProcFilaEmail.Grupo = (int)pFilaXmlDistribuicao.grupo;
                pPelvivioProcFilaEmail.Empresa = (int)pFilaXmlDistribuicao.empresa;
                pPelvivioProcFilaEmail.Filial = pFilaXmlDistribuicao.filial;
                pPelvivioProcFilaEmail.Unidade = pFilaXmlDistribuicao.unidade;
                pPelvivioProcFilaEmail.DiferenciadorNumero = pFilaXmlDistribuicao.diferenciadornumero;
                pPelvivioProcFilaEmail.Serie = pFilaXmlDistribuicao.serie;
                pPelvivioProcFilaEmail.NumeroSequencia = (int?)pFilaXmlDistribuicao.numero;
                pPelvivioProcFilaEmail.ChaveAcesso = pFilaXmlDistribuicao.chaveacesso;
                pPelvivioProcFilaEmail.EmissaoEletronica = 1;

                // Only CTe and MDFe documents get a PDF copy; any other type is logged and
                // skipped.
                List<int> docHomologado = new List<int>();
                docHomologado.Add((int)enumTipoDocumento.CTe);
                docHomologado.Add((int)enumTipoDocumento.MDFe);
                if (!docHomologado.Contains((int)pFilaXmlDistribuicao.tipodocumento))
                {
                    var mensagem = String.Format("Processo Abortado! Tipo de Documento: {0} não homologado para geração de PDF.", pPelvivioProcFilaEmail.tipodocumento);
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarCopiaPDF", mensagem, Iint_tipodocumento: pPelvivioProcFilaEmail.tipodocumento, Iint_grupo: pPelvivioProcFilaEmail.Grupo, Iint_empresa: pPelvivioProcFilaEmail.Empresa, Iint_filial: pPelvivioProcFilaEmail.Filial, Iint_unidade: pPelvivioProcFilaEmail.Unidade, Iint_diferenciadornumero: pPelvivioProcFilaEmail.DiferenciadorNumero, Iint_serie: pPelvivioProcFilaEmail.Serie, Ilng_numero: pPelvivioProcFilaEmail.NumeroSequencia, Bkey: pPelvivioProcFilaEmail.ChaveAcesso, Ilng_sequencia: pFilaXmlDistribuicao.sequencia);
                    return;
                }

                // Only queue rows with tipo 1, the value the XML path treats as an emission, are
                // accepted here. Rows with any other tipo are skipped.
                if (pFilaXmlDistribuicao.tipo != 1)
                {
                    var mensagem = String.Format("Processo Abortado! Tipo: {0} não homologado para geração de PDF.", pFilaXmlDistribuicao.tipo);
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarCopiaPDF", mensagem, Iint_tipodocumento: pPelvivioProcFilaEmail.tipodocumento, Iint_grupo: pPelvivioProcFilaEmail.Grupo, Iint_empresa: pPelvivioProcFilaEmail.Empresa, Iint_filial: pPelvivioProcFilaEmail.Filial, Iint_unidade: pPelvivioProcFilaEmail.Unidade, Iint_diferenciadornumero: pPelvivioProcFilaEmail.DiferenciadorNumero, Iint_serie: pPelvivioProcFilaEmail.Serie, Ilng_numero: pPelvivioProcFilaEmail.NumeroSequencia, Bkey: pPelvivioProcFilaEmail.ChaveAcesso, Ilng_sequencia: pFilaXmlDistribuicao.sequencia);
                    return;
                }

                // Unit parameters are looked up by group, company, branch, unit and document type
                // and are passed on to GerarPDF. A missing record aborts the row.
                using (unidade_parametroRepositorio punidade_parametroRepositorio = new unidade_parametroRepositorio(pTransacao.getContext()))
                {
                    pUnidadeParametro = punidade_parametroRepositorio.Find(pPelvivioProcFilaEmail.Grupo, pPelvivioProcFilaEmail.Empresa, (int)pPelvivioProcFilaEmail.Filial, (int)pPelvivioProcFilaEmail.Unidade, pPelvivioProcFilaEmail.tipodocumento);
                }

                if (pUnidadeParametro == null)
                {
                    var mensagem = String.Format("Processo Abortado! Tipo de Documento: {0}, Grupo: {1}, Empresa: {2}, Filial: {3}, Unidade {4} não possui parametros da unidade definidos.", pPelvivioProcFilaEmail.tipodocumento, pPelvivioProcFilaEmail.Grupo, pPelvivioProcFilaEmail.Empresa, pPelvivioProcFilaEmail.Filial, pPelvivioProcFilaEmail.Unidade);
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarCopiaPDF", mensagem, Iint_tipodocumento: pPelvivioProcFilaEmail.tipodocumento, Iint_grupo: pPelvivioProcFilaEmail.Grupo, Iint_empresa: pPelvivioProcFilaEmail.Empresa, Iint_filial: pPelvivioProcFilaEmail.Filial, Iint_unidade: pPelvivioProcFilaEmail.Unidade, Iint_diferenciadornumero: pPelvivioProcFilaEmail.DiferenciadorNumero, Iint_serie: pPelvivioProcFilaEmail.Serie, Ilng_numero: pPelvivioProcFilaEmail.NumeroSequencia, Bkey: pPelvivioProcFilaEmail.ChaveAcesso, Ilng_sequencia: pFilaXmlDistribuicao.sequencia);
                    return;
                }

                // Both the output root and the system path must be configured; the system path is
                // handed to GerarPDF.
                if (String.IsNullOrEmpty(ParametroSistema.PDF_Caminho))
                {
                    var mensagem = "Processo Abortado! Local para salvar o PDF não definido.";
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarCopiaPDF", mensagem, Iint_tipodocumento: pPelvivioProcFilaEmail.tipodocumento, Iint_grupo: pPelvivioProcFilaEmail.Grupo, Iint_empresa: pPelvivioProcFilaEmail.Empresa, Iint_filial: pPelvivioProcFilaEmail.Filial, Iint_unidade: pPelvivioProcFilaEmail.Unidade, Iint_diferenciadornumero: pPelvivioProcFilaEmail.DiferenciadorNumero, Iint_serie: pPelvivioProcFilaEmail.Serie, Ilng_numero: pPelvivioProcFilaEmail.NumeroSequencia, Bkey: pPelvivioProcFilaEmail.ChaveAcesso, Ilng_sequencia: pFilaXmlDistribuicao.sequencia);
                    return;
                }

                if (String.IsNullOrEmpty(ParametroSistema.DrateVioCaminhoSistema))
                {
                    var mensagem = "Processo Abortado! Caminho do sistema não definido.";
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarCopiaPDF", mensagem, Iint_tipodocumento: pPelvivioProcFilaEmail.tipodocumento, Iint_grupo: pPelvivioProcFilaEmail.Grupo, Iint_empresa: pPelvivioProcFilaEmail.Empresa, Iint_filial: pPelvivioProcFilaEmail.Filial, Iint_unidade: pPelvivioProcFilaEmail.Unidade, Iint_diferenciadornumero: pPelvivioProcFilaEmail.DiferenciadorNumero, Iint_serie: pPelvivioProcFilaEmail.Serie, Ilng_numero: pPelvivioProcFilaEmail.NumeroSequencia, Bkey: pPelvivioProcFilaEmail.ChaveAcesso, Ilng_sequencia: pFilaXmlDistribuicao.sequencia);
                    return;
                }

                // remetenteCNPJ becomes the emitter folder name and clienteEmail the client folder
                // name in CaminhoArquivo. When no branch below fills clienteEmail it stays empty,
                // and Path.Combine with an empty segment leaves the path unchanged at the client
                // level.
                String remetenteCNPJ = "";
                String clienteEmail = "";

                filial pfilial = null;
                using (filialRepositorio pfilialRepositorio = new filialRepositorio(pTransacao.getContext()))
                {
                    //remetente
                    pfilial = pfilialRepositorio.Find(pPelvivioProcFilaEmail.Grupo, pPelvivioProcFilaEmail.Empresa, (int)pPelvivioProcFilaEmail.Filial);
                    // The branch record is also kept for the MDFe branch below, which reuses its
                    // CNPJ as the client folder.
                    remetenteCNPJ = pfilial.cnpj;
                }

                if (pPelvivioProcFilaEmail.tipodocumento == (int)enumTipoDocumento.CTe)
                {
                    //tomador
                    var pconhecimento = new conhecimentoRepositorio(pTransacao.getContext()).Find(pPelvivioProcFilaEmail.Grupo, pPelvivioProcFilaEmail.Empresa, (int)pPelvivioProcFilaEmail.Filial, (int)pPelvivioProcFilaEmail.Unidade, (int)pPelvivioProcFilaEmail.DiferenciadorNumero, (int)pPelvivioProcFilaEmail.Serie, (int)pPelvivioProcFilaEmail.NumeroSequencia);
                    if (pconhecimento == null)
                    {
                        var mensagem = "Processo Abortado! Documento não localizado.";
                        plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarCopiaPDF", mensagem, Iint_tipodocumento: pPelvivioProcFilaEmail.tipodocumento, Iint_grupo: pPelvivioProcFilaEmail.Grupo, Iint_empresa: pPelvivioProcFilaEmail.Empresa, Iint_filial: pPelvivioProcFilaEmail.Filial, Iint_unidade: pPelvivioProcFilaEmail.Unidade, Iint_diferenciadornumero: pPelvivioProcFilaEmail.DiferenciadorNumero, Iint_serie: pPelvivioProcFilaEmail.Serie, Ilng_numero: pPelvivioProcFilaEmail.NumeroSequencia, Bkey: pPelvivioProcFilaEmail.ChaveAcesso, Ilng_sequencia: pFilaXmlDistribuicao.sequencia);
                        return;
                    }

                    // PDF_PastaPorCliente_CTe picks which field names the client folder: 1 takes
                    // remetente, 2 takes destinatario, and any other value takes
                    // cnpjcpfcodigopagadorfrete.
                    if (ParametroSistema.PDF_PastaPorCliente_CTe == 1)
                        clienteEmail = pconhecimento.remetente;
                    else if (ParametroSistema.PDF_PastaPorCliente_CTe == 2)
                        clienteEmail = pconhecimento.destinatario;
                    else
                        clienteEmail = pconhecimento.cnpjcpfcodigopagadorfrete;

                    // The conhecimento record also supplies the user code sent with the PDF
                    // request.
                    pPelvivioProcFilaEmail.CodigoUsuario = pconhecimento.codigousuario;
                }
                else if (pPelvivioProcFilaEmail.tipodocumento == 12)
                {
                    //tomador
                    var pnotafiscalsaida = new notafiscalsaidaRepositorio(pTransacao.getContext()).Find(pPelvivioProcFilaEmail.Grupo, pPelvivioProcFilaEmail.Empresa, (int)pPelvivioProcFilaEmail.Filial, (int)pPelvivioProcFilaEmail.Unidade, pPelvivioProcFilaEmail.CnpjCpfCodigoEmissor, (int)pPelvivioProcFilaEmail.DiferenciadorNumero, (int)pPelvivioProcFilaEmail.Serie, (int)pPelvivioProcFilaEmail.NumeroSequencia);
                    if (pnotafiscalsaida == null)
                    {
                        var mensagem = "Processo Abortado! Documento não localizado.";
                        plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ProcessarCopiaPDF", mensagem, Iint_tipodocumento: pPelvivioProcFilaEmail.tipodocumento, Iint_grupo: pPelvivioProcFilaEmail.Grupo, Iint_empresa: pPelvivioProcFilaEmail.Empresa, Iint_filial: pPelvivioProcFilaEmail.Filial, Iint_unidade: pPelvivioProcFilaEmail.Unidade, Iint_diferenciadornumero: pPelvivioProcFilaEmail.DiferenciadorNumero, Iint_serie: pPelvivioProcFilaEmail.Serie, Ilng_numero: pPelvivioProcFilaEmail.NumeroSequencia, Bkey: pPelvivioProcFilaEmail.ChaveAcesso, Ilng_sequencia: pFilaXmlDistribuicao.sequencia);
                        return;
                    }

                    // For type 12 the client is the note's cnpjcpfcodigo. In the MDFe branch below
                    // it is the emitter's own CNPJ, but only when per-emitter folders are off;
                    // with them on it stays empty and adds no folder level.
                    clienteEmail = pnotafiscalsaida.cnpjcpfcodigo;
                }
                else if (pPelvivioProcFilaEmail.tipodocumento == (int)enumTipoDocumento.MDFe)
                {
                    //tomador
                    if (pfilial != null && !ParametroSistema.PDF_PastaPorEmitente)
                        clienteEmail = pfilial.cnpj;
                }

                // GerarPDF receives the request, 1 as its second argument, the unit parameters,
                // the system path and the report URL. It returns null on failure and reports a
                // local path through enderecoArquivoLocal, which this method does not use.
                String enderecoArquivoLocal = null;               
                //(PDF)
                var oConteudosPDF = pPelvivioProc.GerarPDF(pPelvivioProcFilaEmail, 1, pUnidadeParametro, ParametroSistema.DrateVioCaminhoSistema, ParametroSistema.PelvivioWebRPT_Url, out enderecoArquivoLocal, pTransacao, plog);

                // A failed generation sets situacaopdf to 3 on a freshly found copy of the row,
                // saves it and stops. ExecutarProcedimentoCopiaPDF selects only situacaopdf 1, so
                // a row set to 3 leaves that selection. MarcarItemFilaGerado's delete check also
                // keeps it, since 3 is neither 2 nor 4.
                if (oConteudosPDF == null)
                {
                    //(PDF)
                    var mensagem = "Processo Abortado! Ocorreu um erro ao gerar o PDF.";
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarCopiaPDF", mensagem, Iint_tipodocumento: pPelvivioProcFilaEmail.tipodocumento, Iint_grupo: pPelvivioProcFilaEmail.Grupo, Iint_empresa: pPelvivioProcFilaEmail.Empresa, Iint_filial: pPelvivioProcFilaEmail.Filial, Iint_unidade: pPelvivioProcFilaEmail.Unidade, Iint_diferenciadornumero: pPelvivioProcFilaEmail.DiferenciadorNumero, Iint_serie: pPelvivioProcFilaEmail.Serie, Ilng_numero: pPelvivioProcFilaEmail.NumeroSequencia, Bkey: pPelvivioProcFilaEmail.ChaveAcesso, Ilng_sequencia: pFilaXmlDistribuicao.sequencia);
                    //Marca para reprocessar
                    using (filaxmldistribuicaoRepositorio filaxmldistribuicaoRepositorio = new filaxmldistribuicaoRepositorio(pTransacao.getContext()))
                    {
                        var fila = filaxmldistribuicaoRepositorio.Find(pFilaXmlDistribuicao.sequencia);
                        fila.situacaopdf = 3;

                        filaxmldistribuicaoRepositorio.Atualizar(fila, "situacaopdf");
                        filaxmldistribuicaoRepositorio.SaveAll();
                    }

                    return;
                }

                //compor caminho de destino
                String caminhoArquivoProcessar = CaminhoArquivo(pPelvivioProcFilaEmail.tipodocumento, remetenteCNPJ, clienteEmail, ParametroSistema.PDF_Caminho, ParametroSistema.PDF_PastaPorEmitente, ParametroSistema.PDF_PastaPorDocumento, ParametroSistema.PDF_PastaPorCliente);
                // Example: with PDF_Caminho "root", per-emitter, per-document and per-client
                // folders all on, emitter "111" and client "222", a CTe file goes to
                // root\111\CTe\222 under the name returned by GerarPDF.
                String caminhoArquivo = Path.Combine(caminhoArquivoProcessar, oConteudosPDF.nomearquivo);

                //validar caminho destino
                if (!Directory.Exists(caminhoArquivoProcessar))
                    Directory.CreateDirectory(caminhoArquivoProcessar);

                // Unlike the XML copies, which never overwrite, an existing PDF of the same name
                // is deleted and replaced.
                if (File.Exists(caminhoArquivo))
                    File.Delete(caminhoArquivo);

                //salvar arquivo
                File.WriteAllBytes(caminhoArquivo, oConteudosPDF.conteudoarquivo);

                //MARCAR ITEM FILA COMO GERADO
                MarcarItemFilaGerado(pFilaXmlDistribuicao.sequencia, false, true, pTransacao, plog);
            }
            catch (Exception ex)
            {
                // Any exception, including I/O errors while writing, is logged with the keys read
                // directly from the queue row. situacaopdf is left as it was, so a row still at 1
                // comes up again next pass.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarCopiaPDF", Iint_tipodocumento: pFilaXmlDistribuicao.tipodocumento, Iint_grupo: pFilaXmlDistribuicao.grupo, Iint_empresa: pFilaXmlDistribuicao.empresa, Iint_filial: pFilaXmlDistribuicao.filial, Iint_unidade: pFilaXmlDistribuicao.unidade, Iint_diferenciadornumero: pFilaXmlDistribuicao.diferenciadornumero, Iint_serie: pFilaXmlDistribuicao.serie, Ilng_numero: pFilaXmlDistribuicao.numero, Bkey: pFilaXmlDistribuicao.chaveacesso, Ilng_sequencia: pFilaXmlDistribuicao.sequencia, e: ex, EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
            }
        }
        #endregion

        #region "Processamento SAC"
        /// <summary>
        /// SAC worker loop. Each pass prunes finished child threads and deletes expired download
        /// requests. It then hands pending download documents to child threads: all pending XML
        /// work goes to a single "XML" thread, and PDF or invoice work goes to one thread per
        /// request id, up to QuantidadeLimiteThreadPDF at a time. A request already owned by a live
        /// thread of the same kind is skipped. Its rows keep status 1 and are offered again on a
        /// later pass.
        /// </summary>
        public void ExecutarProcedimentoSAC()
        {
            String cControle = "";
            try
            {
                while (bNonStop)
                {
                    using (Transacao pTransacao = new Transacao())
                    {
                        LogIncluir plog = new LogIncluir(enuCodigoServico.Pelvivio_XMLDISTRIBUICAOService, EventoWindowsLog, EventoWindowsFonte, pTransacao.getContext());
                        pTransacao.SetProcedureLog(plog.GravaLog);
                        RemoveThreadListaSAC(plog);
                        ExcluirSolicitacaoDownloadExpirada(pTransacao, plog);

                        using (sac_solicitacaodownloaddocumentoRepositorio psac_solicitacaodownloaddocumentoRepositorio = new sac_solicitacaodownloaddocumentoRepositorio(pTransacao.getContext()))
                        {
                            // Every document row with a pending XML or cancellation XML goes into
                            // one list. If an "XML" thread is still alive, the list is dropped,
                            // and the rows come back on a later pass because their status is still
                            // 1.
                            var lstSAC = psac_solicitacaodownloaddocumentoRepositorio.Get(x => x.situacaoxml == 1 || x.situacaoxmlcancelamento == 1).ToList();
                            if (lstSAC.Count() > 0)
                            {
                                cControle = "XML";

                                if (ControleExecucaoThreadSAC.Where(x => x.processo == "XML" && x.controle == cControle).FirstOrDefault() == null)
                                {
                                    // The list is copied into its own local so the lambda keeps
                                    // this pass's rows. Capturing lstSAC directly would pick up
                                    // the PDF query result assigned to it below.
                                    var lstSACXML = lstSAC;
                                    ControleEmissao xControleEmissao = new ControleEmissao();
                                    xControleEmissao.processo = "XML";
                                    xControleEmissao.controle = cControle;
                                    xControleEmissao.dtexecucao = DateTime.Now;
                                    xControleEmissao.thrd = new System.Threading.Thread(() => { ThreadSAC("XML", lstSACXML); });
                                    xControleEmissao.thrd.Start();
                                    ControleExecucaoThreadSAC.Add(xControleEmissao);

                                    plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadSAC", xControleEmissao.processo, xControleEmissao.controle, Bnvarchar_info: "ADICIONADO");
                                }
                            }

                            lstSAC = psac_solicitacaodownloaddocumentoRepositorio.Get(x => x.situacaopdf == 1 || x.situacaofatura == 1).ToList();
                            if (lstSAC.Count() > 0)
                            {
                                // Pending PDF and invoice rows are grouped by idsolicitacao. All
                                // documents of one download request are then handled by the same
                                // child thread, with the request id as controle.
                                var grupoSAC = from x in lstSAC
                                               group x by new
                                               {
                                                   x.idsolicitacao
                                               }
                                              into g
                                               select new { g.Key.idsolicitacao, listDoc = g };

                                foreach (var item in grupoSAC)
                                {
                                    // Caps concurrent PDF threads. Example: with a limit of 3, no
                                    // PDF thread running and requests A to E pending, A, B and C
                                    // are started and the loop breaks at D. D and E wait for a
                                    // later pass after some thread has ended.
                                    if (ControleExecucaoThreadSAC.Where(x => x.processo == "PDF").Count() >= Convert.ToInt32(ParametroSistema.QuantidadeLimiteThreadPDF))
                                        break;

                                    cControle = String.Format("{0}", item.idsolicitacao);
                                    if (ControleExecucaoThreadSAC.Where(x => x.processo == "PDF" && x.controle == cControle).FirstOrDefault() == null)
                                    {
                                        ControleEmissao xControleEmissao = new ControleEmissao();
                                        xControleEmissao.processo = "PDF";
                                        xControleEmissao.controle = cControle;
                                        xControleEmissao.dtexecucao = DateTime.Now;
                                        xControleEmissao.thrd = new System.Threading.Thread(() => { ThreadSAC("PDF", item.listDoc.ToList()); });
                                        xControleEmissao.thrd.Start();
                                        ControleExecucaoThreadSAC.Add(xControleEmissao);

                                        plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadSAC", xControleEmissao.processo, xControleEmissao.controle, Bnvarchar_info: "ADICIONADO");
                                    }
                                }
                            }
                        }
                    }

                    // When processarSACFilaDownload is off, the loop ends at once without waiting
                    // for child threads. With the flag on, the sleep is skipped if a stop was
                    // already requested, so shutdown is not delayed by TempoPadraoSACFilaDownload.
                    if (!ParametroSistema.processarSACFilaDownload)
                        break;
                    else
                        if (bNonStop)
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoSACFilaDownload));
                }

                // After a stop request, RemoveThreadListaSAC is called without a logger and joins
                // every child still alive. This blocks until they finish their current lists.
                if (bNonStop == false)
                    RemoveThreadListaSAC(null);
            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Entry point of a SAC child thread. It opens its own Transacao and logger, separate from
        /// the loop that started it, and runs ProcessarSAC inside them.
        /// </summary>
        public void ThreadSAC(String pTipoGerar, List<sac_solicitacaodownloaddocumento> pLstSAC)
        {
            try
            {
                using (Transacao pTransacao = new Transacao())
                {
                    LogIncluir plog = new LogIncluir(enuCodigoServico.Pelvivio_XMLDISTRIBUICAOService, EventoWindowsLog, EventoWindowsFonte, pTransacao.getContext());
                    pTransacao.SetProcedureLog(plog.GravaLog);
                    ProcessarSAC(pTipoGerar, pLstSAC, pTransacao, plog);
                }
            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Handles one list of download-document rows. "XML" produces the document XML and, where
        /// requested, the cancellation XML; "PDF" produces the document PDF and the invoice PDF.
        /// Rows are selected at status 1. Success sets 3 and stores the file name and content in
        /// the row; failure sets 2 and writes a line to the request's log; 5 is set where a step is
        /// skipped. Each row has its own try/catch, so an exception leaves that row's status
        /// unchanged and the loop moves on.
        /// </summary>
        public void ProcessarSAC(String pTipoGerar, List<sac_solicitacaodownloaddocumento> pLstSAC, Transacao pTransacao, LogIncluir plog)
        {
            if (pTipoGerar == "XML")
            {
                foreach (var item in pLstSAC)
                {
                    try
                    {
                        using (sac_solicitacaodownloaddocumentoRepositorio psac_solicitacaodownloaddocumentoRepositorio = new sac_solicitacaodownloaddocumentoRepositorio(pTransacao.getContext()))
                        {
                            // The row is re-read through this thread's own context, and its
                            // current situacaoxml decides whether the XML step runs. The
                            // cancellation step below tests the value in the list passed in.
                            var xSACSolicitacaoDow = psac_solicitacaodownloaddocumentoRepositorio.Find(item.id);
                            if (xSACSolicitacaoDow.situacaoxml == 1)
                            {
                                //Gerar XML
                                var retornoEXMl = SalvarXMLEmissao(item.grupo, item.empresa, null, item.tipodocumento, 0, item.chaveacesso, 0, false, null, pTransacao, plog);
                                if (retornoEXMl.sucesso)
                                {
                                    xSACSolicitacaoDow.situacaoxml = 3;
                                    xSACSolicitacaoDow.nomearquivoxml = retornoEXMl.nomeArquivoXml;
                                    xSACSolicitacaoDow.conteudoarquivoxml = retornoEXMl.xmldistribuicao.InnerXml;

                                    psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xSACSolicitacaoDow, "situacaoxml", "nomearquivoxml", "conteudoarquivoxml");
                                }
                                else
                                {
                                    GravarLogSacDownload(xSACSolicitacaoDow.idsolicitacao, xSACSolicitacaoDow.id, enuTipoLog.Error, retornoEXMl.mensagem, pTransacao, plog);
                                    xSACSolicitacaoDow.situacaoxml = 2;
                                    psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xSACSolicitacaoDow, "situacaoxml");
                                }

                                psac_solicitacaodownloaddocumentoRepositorio.SaveAll();
                            }
                            if (item.situacaoxmlcancelamento == 1)
                            {

                                //Gerar XML Cancelamento
                                if (item.tipodocumento == (int)enumTipoDocumento.CTe)
                                {
                                    using (conhecimentoRepositorio pconhecimentoRepositorio = new conhecimentoRepositorio(pTransacao.getContext()))
                                    {
                                        // For a CTe, a cancellation XML is produced only when the
                                        // conhecimento has a cancellation date. Without one, the
                                        // column is set to 5 and saved, and continue moves on to
                                        // the next row.
                                        var dsDTCancelamento = pconhecimentoRepositorio.Find(item.grupo, item.empresa, item.filial, item.unidade, (int)item.diferenciadornumero, (int)item.serie, (int)item.numero).dtcancelamento;
                                        if (!dsDTCancelamento.HasValue)
                                        {
                                            xSACSolicitacaoDow.situacaoxmlcancelamento = 5;

                                            psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xSACSolicitacaoDow, "situacaoxmlcancelamento");
                                            psac_solicitacaodownloaddocumentoRepositorio.SaveAll();
                                            continue;
                                        }
                                    }
                                }
                                // The event sequence is passed as 0, and as in the XML step no
                                // folder or save flag is given, so the cancellation XML is only
                                // loaded and returned.
                                long sequenciaEvento = 0;
                                var retornoCanc = SalvarXMLCancelamento(sequenciaEvento, item.chaveacesso, item.tipodocumento, item.grupo, item.empresa, item.filial, item.unidade, null, (int)item.diferenciadornumero, (int)item.serie, (int)item.numero, 0, false, null, pTransacao, plog);
                                if (retornoCanc.sucesso)
                                {
                                    xSACSolicitacaoDow.situacaoxmlcancelamento = 3;
                                    xSACSolicitacaoDow.nomearquivoxmlcancelamento = retornoCanc.nomeArquivoXml;
                                    xSACSolicitacaoDow.conteudoarquivoxmlcancelamento = retornoCanc.xmldistribuicao.InnerXml;
                                    psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xSACSolicitacaoDow, "situacaoxmlcancelamento", "nomearquivoxmlcancelamento", "conteudoarquivoxmlcancelamento");
                                }
                                else
                                {
                                    GravarLogSacDownload(xSACSolicitacaoDow.idsolicitacao, xSACSolicitacaoDow.id, enuTipoLog.Error, retornoCanc.mensagem, pTransacao, plog);
                                    xSACSolicitacaoDow.situacaoxmlcancelamento = 2;
                                    psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xSACSolicitacaoDow, "situacaoxmlcancelamento");
                                }

                                psac_solicitacaodownloaddocumentoRepositorio.SaveAll();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarSAC.XML", ex, true, EventoWindowsLog, EventoWindowsFonte);
                    }
                }
            }

            if (pTipoGerar == "PDF")
            {
                foreach (var item in pLstSAC)
                {
                    // A new PelvivioProc is created for each row and serves both the document PDF
                    // and the invoice PDF of that row.
                    PelvivioProc.PelvivioProc PelvivioProc = new PelvivioProc.PelvivioProc();

                    try
                    {
                        using (sac_solicitacaodownloaddocumentoRepositorio psac_solicitacaodownloaddocumentoRepositorio = new sac_solicitacaodownloaddocumentoRepositorio(pTransacao.getContext()))
                        {
                            var xsac = psac_solicitacaodownloaddocumentoRepositorio.Find(item.id);
                            if (xsac.situacaopdf == 1)
                            {
                                //Gerar o PDF
                                fnc_avaproc_filaemail xfnc_avaproc_filaemail = new fnc_avaproc_filaemail();
                                xfnc_avaproc_filaemail.tipodocumento = item.tipodocumento;
                                xfnc_avaproc_filaemail.Grupo = item.grupo;
                                xfnc_avaproc_filaemail.Empresa = item.empresa;
                                xfnc_avaproc_filaemail.Filial = item.filial;
                                xfnc_avaproc_filaemail.Unidade = item.unidade;
                                xfnc_avaproc_filaemail.DiferenciadorNumero = item.diferenciadornumero;
                                xfnc_avaproc_filaemail.Serie = item.serie;
                                xfnc_avaproc_filaemail.NumeroSequencia = (int)item.numero;
                                // CodigoUsuario starts at 1 and is replaced by the source record's
                                // user code for the types handled below. Type 133 and any type
                                // without a branch keep 1.
                                xfnc_avaproc_filaemail.CodigoUsuario = 1;

                                if (xfnc_avaproc_filaemail.tipodocumento == (int)enumTipoDocumento.CTe)
                                {
                                    //tomador
                                    using (conhecimentoRepositorio pconhecimentoRepositorio = new conhecimentoRepositorio(pTransacao.getContext()))
                                    {
                                        var pconhecimento = pconhecimentoRepositorio.Find(xfnc_avaproc_filaemail.Grupo, xfnc_avaproc_filaemail.Empresa, (int)xfnc_avaproc_filaemail.Filial, (int)xfnc_avaproc_filaemail.Unidade, (int)xfnc_avaproc_filaemail.DiferenciadorNumero, (int)xfnc_avaproc_filaemail.Serie, (int)xfnc_avaproc_filaemail.NumeroSequencia);

                                        xfnc_avaproc_filaemail.ChaveAcesso = pconhecimento.chaveacessocte;
                                        xfnc_avaproc_filaemail.EmissaoEletronica = pconhecimento.emissaoeletronica;
                                        xfnc_avaproc_filaemail.CodigoUsuario = pconhecimento.codigousuario;
                                    }
                                }
                                else if (xfnc_avaproc_filaemail.tipodocumento == (int)enumTipoDocumento.NFSe)
                                {
                                    //tomador
                                    using (notafiscalservicoRepositorio pnotafiscalservicoRepositorio = new notafiscalservicoRepositorio(pTransacao.getContext()))
                                    {
                                        var pnotafiscalservico = pnotafiscalservicoRepositorio.Find(xfnc_avaproc_filaemail.Grupo, xfnc_avaproc_filaemail.Empresa, (int)xfnc_avaproc_filaemail.Filial, (int)xfnc_avaproc_filaemail.Unidade, (int)xfnc_avaproc_filaemail.DiferenciadorNumero, (int)xfnc_avaproc_filaemail.Serie, (int)xfnc_avaproc_filaemail.NumeroSequencia);

                                        xfnc_avaproc_filaemail.EmissaoEletronica = pnotafiscalservico.emissaoeletronica;
                                        xfnc_avaproc_filaemail.CodigoUsuario = pnotafiscalservico.codigousuario;
                                    }
                                }
                                else if (xfnc_avaproc_filaemail.tipodocumento == 23)
                                {
                                    //tomador
                                    using (manifestoRepositorio pmanifestoRepositorio = new manifestoRepositorio(pTransacao.getContext()))
                                    {
                                        var pmanifesto = pmanifestoRepositorio.Find(xfnc_avaproc_filaemail.Grupo, xfnc_avaproc_filaemail.Empresa, (int)xfnc_avaproc_filaemail.Filial, (int)xfnc_avaproc_filaemail.Unidade, (int)xfnc_avaproc_filaemail.DiferenciadorNumero, (int)xfnc_avaproc_filaemail.Serie, (int)xfnc_avaproc_filaemail.NumeroSequencia);

                                        xfnc_avaproc_filaemail.CodigoUsuario = pmanifesto.codigousuario;
                                    }
                                }
                                else if (xfnc_avaproc_filaemail.tipodocumento == 76)
                                {
                                    //tomador
                                    using (valepedagioRepositorio pvalepedagioRepositorio = new valepedagioRepositorio(pTransacao.getContext()))
                                    {
                                        // Types 76 and 24 are looked up without a series, and
                                        // their user code comes from usuarioemissor.
                                        var pvalepedagio = pvalepedagioRepositorio.Find(xfnc_avaproc_filaemail.Grupo, xfnc_avaproc_filaemail.Empresa, (int)xfnc_avaproc_filaemail.Filial, (int)xfnc_avaproc_filaemail.Unidade, (int)xfnc_avaproc_filaemail.DiferenciadorNumero, (int)xfnc_avaproc_filaemail.NumeroSequencia);

                                        xfnc_avaproc_filaemail.CodigoUsuario = pvalepedagio.usuarioemissor;
                                    }
                                }
                                else if (xfnc_avaproc_filaemail.tipodocumento == 24)
                                {
                                    //tomador
                                    using (afretamentoRepositorio pafretamentoRepositorio = new afretamentoRepositorio(pTransacao.getContext()))
                                    {
                                        var pafretamento = pafretamentoRepositorio.Find(xfnc_avaproc_filaemail.Grupo, xfnc_avaproc_filaemail.Empresa, (int)xfnc_avaproc_filaemail.Filial, (int)xfnc_avaproc_filaemail.Unidade, (int)xfnc_avaproc_filaemail.DiferenciadorNumero, (int)xfnc_avaproc_filaemail.NumeroSequencia);

                                        xfnc_avaproc_filaemail.CodigoUsuario = pafretamento.usuarioemissor;
                                    }
                                }
                                else if (xfnc_avaproc_filaemail.tipodocumento == 133)
                                {
                                    //tomador
                                    using (pagamentoeletronicofreteRepositorio pagamentoeletronicofreteRepositorio = new pagamentoeletronicofreteRepositorio(pTransacao.getContext()))
                                    {
                                        // For type 133 the record is found by group, company and
                                        // number only. Its administradorapef is passed in
                                        // tipodocumentoCCe rather than a user code.
                                        var pagamentoeletronicofrete = pagamentoeletronicofreteRepositorio.Find(xfnc_avaproc_filaemail.Grupo, xfnc_avaproc_filaemail.Empresa, xfnc_avaproc_filaemail.NumeroSequencia);

                                        xfnc_avaproc_filaemail.tipodocumentoCCe = pagamentoeletronicofrete.administradorapef;
                                    }
                                }
                                else if (xfnc_avaproc_filaemail.tipodocumento == (int)enumTipoDocumento.MDFe)
                                {
                                    //tomador
                                    using (manifestoeletronicoRepositorio pmanifestoeletronicoRepositorio = new manifestoeletronicoRepositorio(pTransacao.getContext()))
                                    {
                                        var pmanifestoeletronico = pmanifestoeletronicoRepositorio.Find(xfnc_avaproc_filaemail.Grupo, xfnc_avaproc_filaemail.Empresa, (int)xfnc_avaproc_filaemail.Filial, (int)xfnc_avaproc_filaemail.Unidade, (int)xfnc_avaproc_filaemail.DiferenciadorNumero, (int)xfnc_avaproc_filaemail.Serie, (int)xfnc_avaproc_filaemail.NumeroSequencia);

                                        xfnc_avaproc_filaemail.ChaveAcesso = pmanifestoeletronico.chaveacessomdfe;
                                        xfnc_avaproc_filaemail.EmissaoEletronica = 1; //somente documentos eletrônicos
                                        xfnc_avaproc_filaemail.CodigoUsuario = pmanifestoeletronico.codigousuario;
                                    }
                                }

                                // Unlike ProcessarCopiaPDF, no unit parameters or system path are
                                // passed, but EDIWS_RaizUrl is. When GerarPDF returns null,
                                // whatever it left in enderecoArquivoLocal goes into the logged
                                // message.
                                String enderecoArquivoLocal = null;
                                //(PDF)
                                var oConteudosPDF = PelvivioProc.GerarPDF(xfnc_avaproc_filaemail, 1, null, null, ParametroSistema.PelvivioWebRPT_Url, out enderecoArquivoLocal, pTransacao, plog, ParametroSistema.EDIWS_RaizUrl);

                                if (oConteudosPDF == null)
                                {
                                    //(PDF)
                                    var mensagem = String.Format("Processo Abortado! Ocorreu um erro ao gerar o PDF: {0}", enderecoArquivoLocal);
                                    GravarLogSacDownload(xsac.idsolicitacao, xsac.id, enuTipoLog.Error, mensagem, pTransacao, plog);

                                    xsac.situacaopdf = 2;
                                    psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xsac, "situacaopdf");
                                }
                                else
                                {
                                    xsac.situacaopdf = 3;
                                    xsac.nomearquivopdfdocumento = oConteudosPDF.nomearquivo;
                                    xsac.conteudoarquivopdfdocumento = oConteudosPDF.conteudoarquivo;
                                    psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xsac, "situacaopdf", "nomearquivopdfdocumento", "conteudoarquivopdfdocumento");
                                }

                                psac_solicitacaodownloaddocumentoRepositorio.SaveAll();
                            }
                            // The invoice step reads situacaofatura from the row re-read above, so
                            // on the same row it runs after the PDF step within one iteration.
                            if (xsac.situacaofatura == 1)
                            {
                                // No invoice PDF is produced for a cancelled CTe: the column is
                                // set to 5 and the row is finished. The XML cancellation step
                                // above needs the cancellation date; this step needs it absent.
                                if (item.tipodocumento == (int)enumTipoDocumento.CTe)
                                {
                                    using (conhecimentoRepositorio pconhecimentoRepositorio = new conhecimentoRepositorio(pTransacao.getContext()))
                                    {
                                        var dsDTCancelamento = pconhecimentoRepositorio.Find(item.grupo, item.empresa, item.filial, item.unidade, (int)item.diferenciadornumero, (int)item.serie, (int)item.numero).dtcancelamento;
                                        if (dsDTCancelamento.HasValue)
                                        {
                                            xsac.situacaofatura = 5;

                                            psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xsac, "situacaofatura");
                                            psac_solicitacaodownloaddocumentoRepositorio.SaveAll();
                                            continue;
                                        }
                                    }
                                }

                                // A document with no invoice sequence has no invoice to render, so
                                // its column is set to 5.
                                if (item.sequenciafatura == null)
                                {
                                    xsac.situacaofatura = 5;

                                    psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xsac, "situacaofatura");
                                    psac_solicitacaodownloaddocumentoRepositorio.SaveAll();
                                }
                                else
                                {
                                    //Verificar se fatura já foi gerada para outro CTe
                                    sac_solicitacaodownloaddocumento pSacFatura = null;
                                    // Several documents can point to the same invoice. If any row
                                    // with the same group, company, invoice branch, unit,
                                    // differentiator and invoice number already has situacaofatura
                                    // 3, its stored PDF name and bytes are copied instead of
                                    // rendering again. Example: two CTe rows of one request share
                                    // an invoice; the first renders it, and the second copies it.
                                    using (sac_solicitacaodownloaddocumentoRepositorio psac_solicitacaodownloaddocumentoRepositorio2 = new sac_solicitacaodownloaddocumentoRepositorio(pTransacao.getContext()))
                                    {
                                        pSacFatura = psac_solicitacaodownloaddocumentoRepositorio2.Get(x => x.situacaofatura == 3
                                                                                                         && x.grupo == item.grupo
                                                                                                         && x.empresa == item.empresa
                                                                                                         && x.filialfatura == item.filialfatura
                                                                                                         && x.unidadefatura == item.unidadefatura
                                                                                                         && x.diferenciadornumerofatura == item.diferenciadornumerofatura
                                                                                                         && x.numerofatura == item.numerofatura).FirstOrDefault();
                                    }

                                    if (pSacFatura != null)
                                    {
                                        xsac.situacaofatura = 3;
                                        xsac.nomearquivopdffatura = pSacFatura.nomearquivopdffatura;
                                        xsac.conteudoarquivopdffatura = pSacFatura.conteudoarquivopdffatura;

                                        psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xsac, "situacaofatura", "nomearquivopdffatura", "conteudoarquivopdffatura");
                                        psac_solicitacaodownloaddocumentoRepositorio.SaveAll();
                                    }
                                    else
                                    {
                                        using (faturaRepositorio pfaturaRepositorio = new faturaRepositorio(pTransacao.getContext()))
                                        {
                                            var pfatura = pfaturaRepositorio.Find(item.grupo, item.empresa, item.filialfatura, item.unidadefatura, (int)item.sequenciafatura);
                                            // Rows whose invoice is missing, has composicao 2 or
                                            // has a cancellation date are set to 5 and not
                                            // rendered.
                                            if (pfatura == null || pfatura.composicao == 2 || pfatura.dtcancelamento != null)
                                            {
                                                xsac.situacaofatura = 5;

                                                psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xsac, "situacaofatura");
                                                psac_solicitacaodownloaddocumentoRepositorio.SaveAll();
                                            }
                                            else
                                            {
                                                //Gerar o PDF
                                                fnc_avaproc_filaemail xfnc_avaproc_filaemail = new fnc_avaproc_filaemail();
                                                // The invoice PDF is requested with document type 7
                                                // and the invoice's own keys and user code.
                                                xfnc_avaproc_filaemail.tipodocumento = 7;
                                                xfnc_avaproc_filaemail.Grupo = pfatura.grupo;
                                                xfnc_avaproc_filaemail.Empresa = pfatura.empresa;
                                                xfnc_avaproc_filaemail.Filial = pfatura.filial;
                                                xfnc_avaproc_filaemail.Unidade = pfatura.unidade;
                                                xfnc_avaproc_filaemail.NumeroSequencia = pfatura.sequencia;
                                                xfnc_avaproc_filaemail.CodigoUsuario = pfatura.codigousuario;

                                                String enderecoArquivoLocal = null;
                                                var oConteudosPDF = PelvivioProc.GerarPDF(xfnc_avaproc_filaemail, 1, null, null, ParametroSistema.PelvivioWebRPT_Url, out enderecoArquivoLocal, pTransacao, plog);

                                                if (oConteudosPDF == null)
                                                {
                                                    //(PDF)
                                                    var mensagem = String.Format("Processo Abortado! Ocorreu um erro ao gerar o PDF: {0}", enderecoArquivoLocal);
                                                    GravarLogSacDownload(xsac.idsolicitacao, xsac.id, enuTipoLog.Error, mensagem, pTransacao, plog);
                                                    xsac.situacaofatura = 2;

                                                    psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xsac, "situacaofatura");
                                                }
                                                else
                                                {
                                                    xsac.situacaofatura = 3;
                                                    xsac.nomearquivopdffatura = oConteudosPDF.nomearquivo;
                                                    xsac.conteudoarquivopdffatura = oConteudosPDF.conteudoarquivo;

                                                    psac_solicitacaodownloaddocumentoRepositorio.Atualizar(xsac, "situacaofatura", "nomearquivopdffatura", "conteudoarquivopdffatura");
                                                }

                                                psac_solicitacaodownloaddocumentoRepositorio.SaveAll();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ProcessarSAC.PDF", ex, true, EventoWindowsLog, EventoWindowsFonte);
                    }
                }
            }
        }

        /// <summary>
        /// Drops SAC child entries whose thread has ended. Iterating over a ToList copy lets
        /// entries be removed from the registry inside the loop. When bNonStop is false, live
        /// threads are joined first, so this call blocks until every child has finished. plog may
        /// be null, as in the shutdown call, and logging is then skipped.
        /// </summary>
        private void RemoveThreadListaSAC(LogIncluir plog)
        {
            try
            {
                //remover os que já rodaram
                foreach (ControleEmissao xControleEmissao in ControleExecucaoThreadSAC.ToList())
                {
                    if (xControleEmissao.thrd.IsAlive == false)
                    {
                        if (plog != null)
                            plog.GravarLog(enuTipoLog.Debug, "RemoveThreadListaSAC", xControleEmissao.processo, xControleEmissao.controle, Bnvarchar_info: "REMOVIDO");

                        ControleExecucaoThreadSAC.Remove(xControleEmissao);
                    }
                    else if (bNonStop == false)
                    {
                        xControleEmissao.thrd.Join();
                        ControleExecucaoThreadSAC.Remove(xControleEmissao);
                    }
                }
            }
            catch (Exception ex)
            {
                if (plog != null)
                    plog.GravarLog(enuTipoLog.Error, "RemoveThreadListaSAC", e: ex, EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Adds one line to the download request's log table and saves at once. The line gets a new
        /// id from the sequence, the log type as int, lido 2 and the current time. Errors here are
        /// only logged, so the caller still goes on to update the row's status.
        /// </summary>
        private void GravarLogSacDownload(Int64 pIdSolicitacaoDownload, Int64? pIdSolicitacaoDownloadDoc, enuTipoLog pTipoLog, String pMensagem, Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                using (sac_solicitacaodownloadlogRepositorio psac_solicitacaodownloadlogRepositorio = new sac_solicitacaodownloadlogRepositorio(pTransacao.getContext()))
                {
                    var xlog = new sac_solicitacaodownloadlog();
                    xlog.id = psac_solicitacaodownloadlogRepositorio.Sequence("sac_solicitacaodownloadlog", "manutencao");
                    xlog.idsolicitacaodownload = pIdSolicitacaoDownload;
                    xlog.idsolicitacaodownloaddoc = pIdSolicitacaoDownloadDoc;
                    xlog.tipolog = (int)pTipoLog;
                    xlog.mensagem = pMensagem;
                    xlog.lido = 2;
                    xlog.dtinc = DateTime.Now;

                    psac_solicitacaodownloadlogRepositorio.Adicionar(xlog);
                    psac_solicitacaodownloadlogRepositorio.SaveAll();
                }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".GravarLogSacDownload", ex, true, EventoWindowsLog, EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Deletes every download request whose dtexpira is now or earlier. Each request is
        /// re-found by id and deleted with its own SaveAll, so a failure on one is logged and the
        /// rest still go through.
        /// </summary>
        private void ExcluirSolicitacaoDownloadExpirada(Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                using (sac_solicitacaodownloadRepositorio psac_solicitacaodownloadRepositorio = new sac_solicitacaodownloadRepositorio(pTransacao.getContext()))
                {
                    foreach (var item in psac_solicitacaodownloadRepositorio.Get(x => x.dtexpira <= DateTime.Now).ToList())
                    {
                        try
                        {
                            var xsac_solicitacaodownload = psac_solicitacaodownloadRepositorio.Find(item.id);
                            psac_solicitacaodownloadRepositorio.Excluir(xsac_solicitacaodownload);
                            psac_solicitacaodownloadRepositorio.SaveAll();
                        }
                        catch (Exception ex)
                        {
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExcluirSolicitacaoDownloadExpirada.Item", ex, true, EventoWindowsLog, EventoWindowsFonte);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExcluirSolicitacaoDownloadExpirada", ex, true, EventoWindowsLog, EventoWindowsFonte);
            }
        }
        #endregion

        #region "Processamento Cópia XML Distribuição"
        /// <summary>
        /// Worker loop for XML distribution. It keeps running while either saving to folders or
        /// sending by FTP is enabled, the same condition under which ExecutarProcedimento starts
        /// it.
        /// </summary>
        private void ThreadXMLDistribuicao()
        {
            try
            {
                while (true)
                {
                    using (Transacao pTransacao = new Transacao())
                    {
                        LogIncluir plog = new LogIncluir(enuCodigoServico.Pelvivio_XMLDISTRIBUICAOService, EventoWindowsLog, EventoWindowsFonte, pTransacao.getContext());
                        pTransacao.SetProcedureLog(plog.GravaLog);
                        ExecutarProcedimentoXMLDistribuicao(pTransacao, plog);
                    }

                    if (!ParametroSistema.XMLDistribuicao_Salvar && !ParametroSistema.FTP_Enviar)
                        break;
                    else
                        System.Threading.Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoProcessamento));
                }
            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Turns each distribution-queue row with situacao 1, in sequencia order, into an XML. When
        /// saving is on or the row names its own pastadestino, SalvarXMLEmissao (tipo 1) or
        /// SalvarXMLCancelamento (other tipo) produces it and may write it to disk; successes are
        /// collected in lstXmlDist. With FTP on, rows are closed only after EnviarFTP uploads their
        /// batch. With FTP off, each successful row is closed right away through
        /// MarcarItemFilaGerado. A failed row keeps situacao 1 and is tried again next pass.
        /// </summary>
        public void ExecutarProcedimentoXMLDistribuicao(Transacao pTransacao, LogIncluir plog)
        {
            List<RetornoXml> lstXmlDist = new List<RetornoXml>();

            try
            {
                using (filaxmldistribuicaoRepositorio pfilaxmldistribuicaoRepositorio = new filaxmldistribuicaoRepositorio(pTransacao.getContext()))
                {
                    foreach (var item in pfilaxmldistribuicaoRepositorio.Get(x => x.situacao == 1).OrderBy(x => x.sequencia).ToList())
                    {
                        RetornoXml xretornoXml = new RetornoXml();

                        if (ParametroSistema.XMLDistribuicao_Salvar || !String.IsNullOrEmpty(item.pastadestino))
                        {
                            // The row's own pastadestino takes precedence over
                            // XMLDistribuicao_Caminho as the folder to write into.
                            if (item.tipo == 1) //Emissão
                                xretornoXml = SalvarXMLEmissao((int)item.grupo, (int)item.empresa, item.uf, (int)item.tipodocumento, Convert.ToInt64(item.numerolote), item.chaveacesso, item.sequencia, ParametroSistema.XMLDistribuicao_Salvar, (!String.IsNullOrEmpty(item.pastadestino) ? item.pastadestino : ParametroSistema.XMLDistribuicao_Caminho), pTransacao, plog);
                            else
                                xretornoXml = SalvarXMLCancelamento((long)item.sequenciaevento, item.chaveacesso, (int)item.tipodocumento, (int)item.grupo, (int)item.empresa, (int)item.filial, (int)item.unidade, item.cnpjcpfcodigoemissor, (int)item.diferenciadornumero, (int)item.serie, (int)item.numero, item.sequencia, ParametroSistema.XMLDistribuicao_Salvar, (!String.IsNullOrEmpty(item.pastadestino) ? item.pastadestino : ParametroSistema.XMLDistribuicao_Caminho), pTransacao, plog);

                            if (xretornoXml.sucesso)
                                lstXmlDist.Add(xretornoXml);
                        }
                        else
                        {
                            //Não processado o arquivo
                            xretornoXml.sucesso = false;
                            // When the row is not processed, a result is still filled in with the
                            // row's sequencia, so the branch below can close the row.
                            xretornoXml.tipo = 1;
                            xretornoXml.tipodocumento = (int)item.tipodocumento;
                            xretornoXml.chaveacesso = item.chaveacesso;
                            xretornoXml.sequenciaFila = item.sequencia;
                        }

                        if (ParametroSistema.FTP_Enviar)
                        {
                            // Batches successes by FTP_XMLPORARQUIVOCOMPACTADO. Example: with a
                            // batch size of 50 and 120 successful rows, two archives of 50 are
                            // sent inside the loop and the remaining 20 after it. The list is
                            // replaced after each send, so no row goes into two archives.
                            if (lstXmlDist != null && lstXmlDist.Count() >= ParametroSistema.FTP_XMLPORARQUIVOCOMPACTADO)
                            {
                                EnviarFTP(lstXmlDist, pTransacao, plog);
                                lstXmlDist = new List<RetornoXml>();
                            }
                        }
                        else if (xretornoXml.sucesso || !(ParametroSistema.XMLDistribuicao_Salvar || !String.IsNullOrEmpty(item.pastadestino)))
                        {
                            //o item cujo XML não foi exportado ou salvo fica na fila
                            MarcarItemFilaGerado(xretornoXml.sequenciaFila, true, false, pTransacao, plog);
                        }
                    }

                    // Sends whatever is left of the last, incomplete batch.
                    if (lstXmlDist != null && ParametroSistema.FTP_Enviar && lstXmlDist.Count() > 0)
                    {
                        EnviarFTP(lstXmlDist, pTransacao, plog);
                        lstXmlDist = new List<RetornoXml>();
                    }
                }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoXMLDistribuicao", e: ex, EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Loads the emission XML of one document from the database function (mode 1) and, when a
        /// target folder is given, saves a copy. The file name is the access key plus "-mdfe.xml",
        /// "-cte.xml" or, for any other type, "-nfe.xml"; for key K a CTe gives "K-cte.xml". A file
        /// is written only for CTe, type 12 and MDFe, and only when pPastaDestino is not empty;
        /// bSalvarArquivo alone does not cause a write. Any exception turns the result into a
        /// failure carrying the error text instead of propagating.
        /// </summary>
        private RetornoXml SalvarXMLEmissao(int pGrupo, int pEmpresa, String pUF, int pTipoDocumento, long pNumeroLote, String pChaveAcesso, long pSequenciaFila, Boolean bSalvarArquivo, String pPastaDestino, Transacao pTransacao, LogIncluir plog)
        {
            RetornoXml retornoXml = new RetornoXml();
            retornoXml.sucesso = true;
            retornoXml.mensagem = "Sucesso!";
            retornoXml.tipo = 1;
            retornoXml.tipodocumento = pTipoDocumento;
            retornoXml.chaveacesso = pChaveAcesso;
            retornoXml.sequenciaFila = pSequenciaFila;

            try
            {
                String nomeArquivoXml;
                if (pTipoDocumento == (int)enumTipoDocumento.MDFe)
                    nomeArquivoXml = pChaveAcesso + "-mdfe.xml";
                else
                    nomeArquivoXml = pChaveAcesso + "-" + ((pTipoDocumento == (int)enumTipoDocumento.CTe) ? "cte" : "nfe") + ".xml";

                XmlDocument xmldistribuicao = new XmlDocument();

                fnc_documentoeletronico_exportarxmlFuncao pfnc_documentoeletronico_exportarxmlFuncao = new fnc_documentoeletronico_exportarxmlFuncao(pTransacao.getContext());

                var xfnc_documentoeletronico_exportarxml = pfnc_documentoeletronico_exportarxmlFuncao.Executar(pTipoDocumento, pChaveAcesso, 1).FirstOrDefault();

                // Only the first row returned by the function is used, and its conteudoxml must
                // parse as XML. A parse error ends in the catch below and marks the result as
                // failed.
                xmldistribuicao.LoadXml(xfnc_documentoeletronico_exportarxml.conteudoxml);
                retornoXml.nomeArquivoXml = nomeArquivoXml;
                retornoXml.xmldistribuicao = xmldistribuicao;

                if (bSalvarArquivo || !String.IsNullOrEmpty(pPastaDestino))
                {
                    if (pTipoDocumento == (int)enumTipoDocumento.CTe || pTipoDocumento == 12 || pTipoDocumento == (int)enumTipoDocumento.MDFe)
                    {
                        //salvar na pasta copia do XML
                        if (!String.IsNullOrEmpty(pPastaDestino))
                        {
                            using (documentoeletronicolote_documentoRepositorio pdocumentoeletronicolote_documentoRepositorio = new documentoeletronicolote_documentoRepositorio(pTransacao.getContext()))
                            {
                                String cnpjTomador = "";

                                // The emitter folder name comes from the branch that owns the
                                // document's lot, found by group, company, UF, type and lot
                                // number.
                                var pdocumentoeletronicolote = new documentoeletronicoloteRepositorio(pTransacao.getContext()).Find(pGrupo, pEmpresa, pUF, pTipoDocumento, pNumeroLote);
                                String cnpjemitertexto = new filialRepositorio(pTransacao.getContext()).Find(pdocumentoeletronicolote.grupo, pdocumentoeletronicolote.empresa, pdocumentoeletronicolote.filial).cnpj;

                                if (pTipoDocumento == (int)enumTipoDocumento.CTe)
                                {
                                    // The client folder number is read from the XML itself. The
                                    // XPath uses local-name() so it matches regardless of
                                    // namespace, and because it starts with "//" it searches the
                                    // whole document, not just below infCte.
                                    // XMLDistribuicao_PastaPorCliente_CTe 1 selects the rem
                                    // element and any other value selects dest. CNPJ is tried
                                    // before CPF.
                                    XmlNode infCte = xmldistribuicao.GetElementsByTagName("infCte")[0];
                                    if (infCte != null)
                                    {
                                        XmlNode cnpjtomadortexto = null;
                                        if (ParametroSistema.XMLDistribuicao_PastaPorCliente_CTe == 1) //remetente
                                        {
                                            cnpjtomadortexto = infCte.SelectSingleNode(@"//*[local-name()='rem']/*[local-name()='CNPJ']");
                                            if (cnpjtomadortexto == null)
                                                cnpjtomadortexto = infCte.SelectSingleNode(@"//*[local-name()='rem']/*[local-name()='CPF']");
                                        }
                                        else //Destinatario
                                        {
                                            cnpjtomadortexto = infCte.SelectSingleNode(@"//*[local-name()='dest']/*[local-name()='CNPJ']");
                                            if (cnpjtomadortexto == null)
                                                cnpjtomadortexto = infCte.SelectSingleNode(@"//*[local-name()='dest']/*[local-name()='CPF']");
                                        }

                                        cnpjTomador = cnpjtomadortexto.InnerXml;
                                    }
                                }
                                else if (pTipoDocumento == 12)
                                {
                                    // For type 12 the dest element's CNPJ, or else its CPF, names
                                    // the client folder.
                                    XmlNode infNFe = xmldistribuicao.GetElementsByTagName("infNFe")[0];
                                    if (infNFe != null)
                                    {
                                        XmlNode cnpjtomadortexto = null;

                                        cnpjtomadortexto = infNFe.SelectSingleNode(@"//*[local-name()='dest']/*[local-name()='CNPJ']");
                                        if (cnpjtomadortexto == null)
                                            cnpjtomadortexto = infNFe.SelectSingleNode(@"//*[local-name()='dest']/*[local-name()='CPF']");

                                        cnpjTomador = cnpjtomadortexto.InnerXml;
                                    }
                                }
                                else if (pTipoDocumento == (int)enumTipoDocumento.MDFe)
                                {
                                    // For MDFe the emit element's CNPJ, or else its CPF, names the
                                    // client folder.
                                    XmlNode infMDFe = xmldistribuicao.GetElementsByTagName("infMDFe")[0];
                                    if (infMDFe != null)
                                    {
                                        XmlNode cnpjtomadortexto = null;

                                        cnpjtomadortexto = infMDFe.SelectSingleNode(@"//*[local-name()='emit']/*[local-name()='CNPJ']");
                                        if (cnpjtomadortexto == null)
                                            cnpjtomadortexto = infMDFe.SelectSingleNode(@"//*[local-name()='emit']/*[local-name()='CPF']");

                                        cnpjTomador = cnpjtomadortexto.InnerXml;
                                    }
                                }

                                // When no client number is found, nothing is written, but the
                                // result stays successful.
                                if (!String.IsNullOrEmpty(cnpjTomador))
                                {
                                    String caminhoArquivoProcessar = CaminhoArquivo(pTipoDocumento, cnpjemitertexto, cnpjTomador, pPastaDestino, ParametroSistema.XMLDistribuicao_PastaPorEmitente, ParametroSistema.XMLDistribuicao_PastaPorDocumento, ParametroSistema.XMLDistribuicao_PastaPorCliente);
                                    String caminhoArquivo = Path.Combine(caminhoArquivoProcessar, nomeArquivoXml);

                                    if (!Directory.Exists(caminhoArquivoProcessar))
                                        Directory.CreateDirectory(caminhoArquivoProcessar);
                                    // An existing file with the same name is left untouched, so a
                                    // later pass never rewrites a document.
                                    if (!File.Exists(caminhoArquivo))
                                        if (xmldistribuicao != null)
                                            xmldistribuicao.Save(caminhoArquivo);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error text combines the message, inner exception and stack trace.
                // ProcessarSAC stores it in the download request's log when the result fails.
                String sMessage = ex.Message == null ? "" : ex.Message;
                String sInnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                String sStackTrace = ex.StackTrace == null ? "" : ex.StackTrace;

                retornoXml.sucesso = false;
                retornoXml.mensagem = String.Format("Message: {0}," + Environment.NewLine + " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}", sMessage, sInnerException, sStackTrace);

                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".Consultar", e: ex, EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
            }

            return retornoXml;
        }

        /// <summary>
        /// Cancellation counterpart of SalvarXMLEmissao. It uses mode 2 of the same database
        /// function, names the file with the key plus "-canc.xml" and sets tipo 2 in the result.
        /// The write rules are the same, but the client folder comes from database records instead
        /// of the XML. The emitter folder comes from the branch given by pFilial rather than from a
        /// lot.
        /// </summary>
        private RetornoXml SalvarXMLCancelamento(long pSequenciaEvento, String pChaveAcesso, int pTipoDocumento, int pGrupo, int pEmpresa, int pFilial, int pUnidade, String pCnpjCpfCodigoEmissor, int pDiferenciadorNumero, int pSerie, int pNumero, long pSequenciaFila, Boolean bSalvarArquivo, String pPastaDestino, Transacao pTransacao, LogIncluir plog)
        {
            RetornoXml retornoXml = new RetornoXml();
            retornoXml.sucesso = true;
            retornoXml.mensagem = "Sucesso!";
            retornoXml.tipo = 2;
            retornoXml.tipodocumento = pTipoDocumento;
            retornoXml.chaveacesso = pChaveAcesso;
            retornoXml.sequenciaFila = pSequenciaFila;

            try
            {
                String nomeArquivoXml = pChaveAcesso + "-canc.xml";
                XmlDocument xmldistribuicao = new XmlDocument();

                fnc_documentoeletronico_exportarxmlFuncao pfnc_documentoeletronico_exportarxmlFuncao = new fnc_documentoeletronico_exportarxmlFuncao(pTransacao.getContext());

                var xfnc_documentoeletronico_exportarxml = pfnc_documentoeletronico_exportarxmlFuncao.Executar(pTipoDocumento, pChaveAcesso, 2).FirstOrDefault();

                xmldistribuicao.LoadXml(xfnc_documentoeletronico_exportarxml.conteudoxml);
                retornoXml.nomeArquivoXml = nomeArquivoXml;
                retornoXml.xmldistribuicao = xmldistribuicao;

                if (bSalvarArquivo || !String.IsNullOrEmpty(pPastaDestino))
                {
                    if (pTipoDocumento == (int)enumTipoDocumento.CTe || pTipoDocumento == 12 || pTipoDocumento == (int)enumTipoDocumento.MDFe)
                    {
                        //salvar na pasta copia do XML
                        if (!String.IsNullOrEmpty(pPastaDestino))
                        {
                            String cnpjTomador = "";
                            var cnpjemitertexto = new filialRepositorio(pTransacao.getContext()).Find(pGrupo, pEmpresa, pFilial).cnpj;

                            if (pTipoDocumento == (int)enumTipoDocumento.CTe)
                            {
                                var pconhecimento = new conhecimentoRepositorio(pTransacao.getContext()).Find(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
                                if (pconhecimento != null)
                                {
                                    // 1 takes remetente, 2 takes destinatario, and any other value
                                    // takes cnpjcpfcodigopagadorfrete. A conhecimento that is not
                                    // found leaves the client empty and skips the write.
                                    if (ParametroSistema.XMLDistribuicao_PastaPorCliente_CTe == 1)
                                        cnpjTomador = pconhecimento.remetente;
                                    else if (ParametroSistema.XMLDistribuicao_PastaPorCliente_CTe == 2)
                                        cnpjTomador = pconhecimento.destinatario;
                                    else
                                        cnpjTomador = pconhecimento.cnpjcpfcodigopagadorfrete;
                                }
                            }
                            else if (pTipoDocumento == 12)
                            {
                                var pnotafiscalsaida = new notafiscalsaidaRepositorio(pTransacao.getContext()).Find(pGrupo, pEmpresa, pFilial, pUnidade, pCnpjCpfCodigoEmissor, pDiferenciadorNumero, pSerie, pNumero);
                                if (pnotafiscalsaida != null)
                                    cnpjTomador = pnotafiscalsaida.cnpjcpfcodigo;
                            }
                            else if (pTipoDocumento == (int)enumTipoDocumento.MDFe)
                            {
                                // For MDFe the emitter's number is used as the client only when
                                // per-emitter folders are off. Otherwise cnpjTomador stays empty
                                // and the write below is skipped.
                                if (!ParametroSistema.XMLDistribuicao_PastaPorEmitente)
                                    cnpjTomador = cnpjemitertexto;
                            }

                            if (!String.IsNullOrEmpty(cnpjTomador))
                            {
                                String caminhoArquivoProcessar = CaminhoArquivo(pTipoDocumento, cnpjemitertexto, cnpjTomador, pPastaDestino, ParametroSistema.XMLDistribuicao_PastaPorEmitente, ParametroSistema.XMLDistribuicao_PastaPorDocumento, ParametroSistema.XMLDistribuicao_PastaPorCliente);
                                String caminhoArquivo = Path.Combine(caminhoArquivoProcessar, nomeArquivoXml);

                                if (!Directory.Exists(caminhoArquivoProcessar))
                                    Directory.CreateDirectory(caminhoArquivoProcessar);
                                if (!File.Exists(caminhoArquivo))
                                    if (xmldistribuicao != null)
                                        xmldistribuicao.Save(caminhoArquivo);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                String sMessage = ex.Message == null ? "" : ex.Message;
                String sInnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                String sStackTrace = ex.StackTrace == null ? "" : ex.StackTrace;

                retornoXml.sucesso = false;
                retornoXml.mensagem = String.Format("Message: {0}," + Environment.NewLine + " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}", sMessage, sInnerException, sStackTrace);

                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".Consultar", e: ex, EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
            }

            return retornoXml;
        }
        #endregion

        /// <summary>
        /// Each call loads parameters, records the run and starts any enabled worker thread that is
        /// not already alive, then returns without waiting for the workers. On the first call
        /// ParametroSistema is created. Later it is reloaded once TempoPadraoParametrosRecarregar
        /// minutes have passed since the last load; with 10, a call made ten or more minutes after
        /// the previous load reloads it.
        /// </summary>
        public void ExecutarProcedimento()
        {
            try
            {
                //ler parâmetro do serviço
                using (Transacao pTransacao = new Transacao())
                {
                    LogIncluir plog = null;
                    try
                    {
                        plog = new LogIncluir(enuCodigoServico.Pelvivio_XMLDISTRIBUICAOService, EventoWindowsLog, EventoWindowsFonte, pTransacao.getContext());
                        pTransacao.SetProcedureLog(plog.GravaLog);

                        if (ParametroSistema == null)
                        {
                            ParametroSistema = new Pelvivio_XMLDISTRIBUICAOService(EventoWindowsLog, EventoWindowsFonte, pTransacao.getContext());
                            dtHoraCarregamentoParametro = DateTime.Now;
                        }
                        else
                        {
                            if ((DateTime.Now - dtHoraCarregamentoParametro) >= new TimeSpan(0, ParametroSistema.TempoPadraoParametrosRecarregar, 0))
                            {
                                ParametroSistema.CarregarParametros(pTransacao.getContext());

                                dtHoraCarregamentoParametro = DateTime.Now;
                            }
                        }

                        //Atualizar a última execução do serviço windows na tabela fnc_gerenciamentoservico_atualizarultimaexecucao
                        fnc_gerenciamentoservico_atualizarultimaexecucaoFuncao pfnc_gerenciamentoservico_atualizarultimaexecucaoFuncao = new fnc_gerenciamentoservico_atualizarultimaexecucaoFuncao(pTransacao.getContext());
                        // Updates the service's last-execution record through the database
                        // function, keyed by CodigoServico.
                        pfnc_gerenciamentoservico_atualizarultimaexecucaoFuncao.Executar((Int64)ParametroSistema.CodigoServico, null);
                    }
                    catch (Exception ex)
                    {
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimento_ErroCarregarParametros", ex, true, EventoWindowsLog, EventoWindowsFonte);
                    }

                    // Pruning before the checks below is what allows a worker whose thread has
                    // ended, because its flag was off or an exception escaped, to be started again
                    // on this call.
                    RemoveThreadLista(plog);

                    if (ParametroSistema.XMLDistribuicao_Salvar || ParametroSistema.FTP_Enviar)
                    {
                        // The processo and controle pair acts as the key, so at most one thread
                        // per worker kind is alive in this registry at a time.
                        if (ControleExecucaoThread.Where(x => x.processo == "XMLDistribuicao" && x.controle == "XMLDistribuicao").FirstOrDefault() == null)
                        {
                            ControleEmissao xControleEmissao = new ControleEmissao();
                            xControleEmissao.processo = "XMLDistribuicao";
                            xControleEmissao.controle = "XMLDistribuicao";
                            xControleEmissao.dtexecucao = DateTime.Now;
                            xControleEmissao.thrd = new System.Threading.Thread(() => { ThreadXMLDistribuicao(); });
                            xControleEmissao.thrd.Start();
                            ControleExecucaoThread.Add(xControleEmissao);

                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", xControleEmissao.processo, xControleEmissao.controle, Bnvarchar_info: "ADICIONADO");
                        }
                    }

                    if (ParametroSistema.PDF_Salvar)
                    {
                        if (ControleExecucaoThread.Where(x => x.processo == "copiaPDF" && x.controle == "copiaPDF").FirstOrDefault() == null)
                        {
                            ControleEmissao xControleEmissao = new ControleEmissao();
                            xControleEmissao.processo = "copiaPDF";
                            xControleEmissao.controle = "copiaPDF";
                            xControleEmissao.dtexecucao = DateTime.Now;
                            xControleEmissao.thrd = new System.Threading.Thread(() => { ThreadCopiaPDF(); });
                            xControleEmissao.thrd.Start();
                            ControleExecucaoThread.Add(xControleEmissao);

                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", xControleEmissao.processo, xControleEmissao.controle, Bnvarchar_info: "ADICIONADO");
                        }
                    }

                    // The SAC loop started here spawns its own child threads, which are tracked
                    // separately in ControleExecucaoThreadSAC.
                    if (ParametroSistema.processarSACFilaDownload)
                    {
                        if (ControleExecucaoThread.Where(x => x.processo == "SACFilaDownload" && x.controle == "SACFilaDownload").FirstOrDefault() == null)
                        {
                            ControleEmissao xControleEmissao = new ControleEmissao();
                            xControleEmissao.processo = "SACFilaDownload";
                            xControleEmissao.controle = "SACFilaDownload";
                            xControleEmissao.dtexecucao = DateTime.Now;
                            xControleEmissao.thrd = new System.Threading.Thread(() => { ExecutarProcedimentoSAC(); });
                            xControleEmissao.thrd.Start();
                            ControleExecucaoThread.Add(xControleEmissao);

                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", xControleEmissao.processo, xControleEmissao.controle, Bnvarchar_info: "ADICIONADO");
                        }
                    }

                    if (ParametroSistema.processarSincronizacaoArmazenamento)
                    {
                        if (ControleExecucaoThread.Where(x => x.processo == "ArmazenamentoSincronizacao" && x.controle == "ArmazenamentoSincronizacao").FirstOrDefault() == null)
                        {
                            ControleEmissao xControleEmissao = new ControleEmissao();
                            xControleEmissao.processo = "ArmazenamentoSincronizacao";
                            xControleEmissao.controle = "ArmazenamentoSincronizacao";
                            xControleEmissao.dtexecucao = DateTime.Now;
                            xControleEmissao.thrd = new System.Threading.Thread(() => { ThreadArmazenamentoSincronizacao(); });
                            xControleEmissao.thrd.Start();
                            ControleExecucaoThread.Add(xControleEmissao);

                            plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", xControleEmissao.processo, xControleEmissao.controle, Bnvarchar_info: "ADICIONADO");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Builds the target folder by adding up to three levels to the root, each only when its
        /// flag is set: the emitter number, a type folder ("MDFe", "CTe", or "NFe" for any other
        /// type) and the client number. The root is pPastadestino or, when that is empty,
        /// XMLDistribuicao_Caminho, also for PDF calls. Example: root "out", emitter "111", client
        /// "222", CTe, with only per-document and per-client on, gives out\CTe\222.
        /// </summary>
        private String CaminhoArquivo(int pTipoDocumento, String pCNPJCPFEmissor, String pCNPJCPFCodigo, String pPastadestino, Boolean pPastaPorEmitente, Boolean pPastaPorDocumento, Boolean pPastaPorCliente)
        {
            String pCaminhoArquivo = (!String.IsNullOrEmpty(pPastadestino) ? pPastadestino : ParametroSistema.XMLDistribuicao_Caminho);

            if (pPastaPorEmitente)
                pCaminhoArquivo = Path.Combine(pCaminhoArquivo, pCNPJCPFEmissor);

            if (pPastaPorDocumento)
                if (pTipoDocumento == (int)enumTipoDocumento.MDFe)
                    pCaminhoArquivo = Path.Combine(pCaminhoArquivo, "MDFe");
                else
                    pCaminhoArquivo = Path.Combine(pCaminhoArquivo, (pTipoDocumento == (int)enumTipoDocumento.CTe) ? "CTe" : "NFe");

            if (pPastaPorCliente)
                pCaminhoArquivo = Path.Combine(pCaminhoArquivo, pCNPJCPFCodigo);

            return pCaminhoArquivo;
        }

        #region "privados"
        /// <summary>
        /// Uploads a batch of XML results as one zip over FTP and closes their queue rows only
        /// after the upload. The XMLs are written into TEMP\&lt;timestamp&gt; under the application
        /// base folder, zipped to TEMP\&lt;timestamp&gt;_XmlCompactado.zip, read back into memory
        /// and sent with STOR. Any failure is logged and leaves the rows at situacao 1 for a later
        /// batch. The finally block removes the temp folder, and also the zip unless
        /// FTP_ManterZIPPastaTemporaria is set.
        /// </summary>
        private void EnviarFTP(List<RetornoXml> xmldist, Transacao pTransacao, LogIncluir plog)
        {
            CultureInfo oCulturaAtual = new CultureInfo("pt-BR");

            // Both names use a timestamp to the second, formatted with the pt-BR culture.
            var nomeArquivoZip = System.DateTime.Now.ToString("yyyyMMddHHmmss", oCulturaAtual) + "_XmlCompactado.zip";
            var diretorioEnvio = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TEMP");
            var caminhoTemp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TEMP", System.DateTime.Now.ToString("yyyyMMddHHmmss", oCulturaAtual));

            try
            {
                if (String.IsNullOrEmpty(ParametroSistema.FTP_Endereco))
                {
                    throw new System.ArgumentException("Endereço do FTP não definido.", "FTP_Endereco");
                }

                //Endereco
                String Endereco = "";
                if (!ParametroSistema.FTP_Endereco.ToUpper().Contains("FTP://"))
                    Endereco = "ftp://" + ParametroSistema.FTP_Endereco;
                else
                    Endereco = ParametroSistema.FTP_Endereco;

                if (Endereco.Substring(Endereco.Length - 1, 1) == "/")
                    Endereco = Endereco + nomeArquivoZip;
                else
                    Endereco = Endereco + "/" + nomeArquivoZip;

                Arquivo.CreateFolder(caminhoTemp);

                foreach (RetornoXml item in xmldist)
                {
                    //Verifica se o arquivo já existe na pasta, se existir ele exclui o arquivo que já existe nesta pasta.
                    Arquivo.ExcluirArquivo(Path.Combine(caminhoTemp, item.nomeArquivoXml));

                    // Each file is written with the document's InnerXml as its text, under the
                    // name chosen by SalvarXMLEmissao or SalvarXMLCancelamento.
                    Arquivo.GravarArquivo(caminhoTemp, item.nomeArquivoXml, item.xmldistribuicao.InnerXml);
                }

                Arquivo.CompactarZip(Path.Combine(diretorioEnvio, nomeArquivoZip), caminhoTemp);

                // Waits TempoCompactacaoArquivo seconds after zipping before opening the archive,
                // and waits the same time again after the upload before closing the rows.
                System.Threading.Thread.Sleep(new TimeSpan(0, 0, ParametroSistema.TempoCompactacaoArquivo));

                FileStream fileget = File.OpenRead(Path.Combine(diretorioEnvio, nomeArquivoZip));

                byte[] file = new byte[fileget.Length];
                fileget.Read(file, 0, file.Length);
                fileget.Close();

                System.Net.FtpWebRequest request = (System.Net.FtpWebRequest)System.Net.FtpWebRequest.Create(new Uri(Endereco));

                // Without a configured user, the request logs in as anonymous with an empty
                // password.
                if (String.IsNullOrEmpty(ParametroSistema.FTP_Usuario))
                    request.Credentials = new System.Net.NetworkCredential("anonymous", "");
                else
                    request.Credentials = new System.Net.NetworkCredential(ParametroSistema.FTP_Usuario, ParametroSistema.FTP_Senha);

                //usando chave KeepAlive com valor false para evitar acesso demorado
                request.KeepAlive = false;

                //método de envio
                request.Method = "STOR";

                request.UseBinary = true;

                request.ContentLength = file.Length;

                using (System.IO.Stream arquivoenvio = request.GetRequestStream())
                {
                    arquivoenvio.Write(file, 0, file.Length);
                    arquivoenvio.Close();
                }

                System.Threading.Thread.Sleep(new TimeSpan(0, 0, ParametroSistema.TempoCompactacaoArquivo));

                // Rows are closed one by one. An exception here stops the rest, and those rows
                // stay queued and go into a later batch.
                foreach (RetornoXml item in xmldist)
                {
                    MarcarItemFilaGerado(item.sequenciaFila, true, false, pTransacao, plog);
                }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".EnviarFTP", e: ex, EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
            }
            finally
            {
                try
                {
                    if (Directory.Exists(caminhoTemp))
                    {
                        String[] arquivopedido = Directory.GetFiles(caminhoTemp, "*.*");
                        foreach (String pedxml in arquivopedido)
                            Arquivo.ExcluirArquivo(pedxml);

                        Directory.Delete(caminhoTemp);
                    }

                    if (!ParametroSistema.FTP_ManterZIPPastaTemporaria)
                        Arquivo.ExcluirArquivo(Path.Combine(diretorioEnvio, nomeArquivoZip));
                }
                catch (Exception ex)
                {
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".EnviarFTP", e: ex, EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
                }
            }
        }

        /// <summary>
        /// Closes a distribution-queue row. situacao and/or situacaopdf are set to 2 as requested,
        /// and both columns are written so the untouched one keeps its current value. If
        /// ExcluirItemFilaAposProcessado is on and both columns are now 2 or 4, the row is deleted.
        /// Example: with situacao set to 2 while situacaopdf is still 1, the row stays; when the
        /// PDF copy later sets situacaopdf to 2, the row is removed.
        /// </summary>
        private void MarcarItemFilaGerado(long pSequenciaFila, Boolean pAtualizarSituacaoXMLGerado, Boolean pAtualizarSituacaoPDFGerado, Transacao pTransacao, LogIncluir plog)
        {
            using (filaxmldistribuicaoRepositorio pfilaxmldistribuicaoRepositorio = new filaxmldistribuicaoRepositorio(pTransacao.getContext()))
            {
                var fila = pfilaxmldistribuicaoRepositorio.Find(pSequenciaFila);
                if (pAtualizarSituacaoXMLGerado)
                    fila.situacao = 2;

                if (pAtualizarSituacaoPDFGerado)
                    fila.situacaopdf = 2;

                pfilaxmldistribuicaoRepositorio.Atualizar(fila, "situacao", "situacaopdf");
                pfilaxmldistribuicaoRepositorio.SaveAll();

                if (ParametroSistema.ExcluirItemFilaAposProcessado)
                {
                    if (new List<int>() { 2, 4 }.Contains(fila.situacao))
                    {
                        if (new List<int>() { 2, 4 }.Contains(fila.situacaopdf))
                        {
                            pfilaxmldistribuicaoRepositorio.Excluir(x => x.sequencia == pSequenciaFila);
                            pfilaxmldistribuicaoRepositorio.SaveAll();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a minute count from the parameters into the TimeSpan passed to Thread.Sleep; 5
        /// gives five minutes. A value of 0 gives a zero interval, so the worker starts its next
        /// pass without pausing.
        /// </summary>
        private TimeSpan BuscaTempoPadrao(int TempoMinuto)
        {
            TimeSpan result = new TimeSpan();

            try
            {
                result = new TimeSpan(0, TempoMinuto, 0); //Tempo em minuto para processar a fila 
            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }

            return result;
        }

        /// <summary>
        /// Drops top-level entries whose thread has ended, iterating over a copy so removal inside
        /// the loop is allowed. Unlike RemoveThreadListaSAC, it never joins threads and expects a
        /// non-null logger.
        /// </summary>
        private void RemoveThreadLista(LogIncluir plog)
        {
            try
            {
                //remover os que já rodaram
                foreach (ControleEmissao xControleEmissao in ControleExecucaoThread.ToList())
                    if (xControleEmissao.thrd.IsAlive == false)
                    {
                        plog.GravarLog(enuTipoLog.Debug, "ControleExecucaoThread", xControleEmissao.processo, xControleEmissao.controle, Bnvarchar_info: "REMOVIDO");
                        ControleExecucaoThread.Remove(xControleEmissao);
                    }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, "ControleExecucaoThread", e: ex, EventoWindowsLog: EventoWindowsLog, EventoWindowsFonte: EventoWindowsFonte);
            }
        }
        #endregion

    }
}
