/*
 * Talks to the VBLOG web service in three ways and builds the XML requests it sends. Cancelled CTe
 * entries are pulled using a stored NSU cursor and applied to matching stored documents, and the
 * cursor is moved forward as entries arrive. Integration records flagged for NFe download are
 * passed to DownloadNFeCTe. Recent subcontracted CTe XMLs are collected in batches of 50 and
 * handed to UploadCTeSubcontratacao. All methods share the database context from pTransacao and
 * the credentials and settings in ParametroSistema, and the cancellation path reads and writes the
 * parameter row "UltimaNSUImportadaVBLOG_CTeCancelado" that GerarRequisicaoEnvDocSub uses as its
 * NSU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using System.Net.Http;
using System.Text.RegularExpressions;

using System.Xml.Serialization;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Repositorios;
using Repositorio.DAL.Contexto;
using Repositorio.Util;
using Repositorio.Entidades.Funcoes;
using Repositorio.DAL.Funcoes;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;

//VBLog
using Repositorio.Entidades.DraleMexService.VBLOG;
//Sefaz

namespace Repositorio.Services.DraleMexService
{
    public partial class ConsultarImportarDocumento
    {
        /// <summary>
        /// Pulls cancelled CTe entries from VBLOG, starting at the stored NSU, and for each one
        /// marks the stored document as cancelled and advances the NSU cursor. Every exception is
        /// caught and logged, so this method never throws to its caller.
        /// </summary>
        private void ProcessarIntegracaoVBLOG_CTeCancelado(Transacao pTransacao, LogIncluir plog)
        {
            // The production URL is chosen only when the setting equals "producao" exactly. Any
            // other value, including null, selects the homologation URL.
            string sAmbienteExec = ParametroSistema.AmbienteIntegracaoVBLOG == "producao" ? ParametroSistema.UrlProducaoWSCTeCanceladoVBLOG : ParametroSistema.UrlHomologWSCTeCanceladoVBLOG;
            string sXMLReq; RetornoWebApiVBLOG retornoDoc;
            try
            {
                // Both the user and the token must be set. Without them the method returns before
                // building or sending any request.
                if (string.IsNullOrEmpty(ParametroSistema.AutenticacaoTokenVBLOG) || string.IsNullOrEmpty(ParametroSistema.AutenticacaoUsuarioVBLOG))
                {
                    string sErro = "Para efetuar a integração com a VBLOG é necessário informar o usuário e token de autenticação.";
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_CTeCancelado", sErro);
                    return;
                }
                /*Request e Response dos dados*/
                sXMLReq = GerarRequisicaoEnvDocSub(pTransacao, plog, true);
                // The request body built with bCancelado = true carries the last imported
                // cancellation NSU.
                retornoDoc = ConsumirWebApiVBLOG(sAmbienteExec, sXMLReq, plog);
                // The exchange is recorded before the error flag is checked, so the request and
                // response are stored even when the call failed.
                GravarRetornoVblog(pTransacao, plog, 2, sXMLReq, retornoDoc.xmlRetorno);
                // When the call reports an error, the method ends here without logging anything
                // more.
                if (!retornoDoc.erro)
                {
                    retDocSubCanc wsRetConsulta = retDocSubCanc.Deserialize(retornoDoc.xmlRetorno);
                    // A response that cannot be deserialized, or that has no Control block, is
                    // skipped without any log entry.
                    if (wsRetConsulta != null && wsRetConsulta.Control != null)
                    {
                        // Only code "001" leads to processing documents. Any other code is logged
                        // together with its description in the else branch.
                        if (wsRetConsulta.Control.Cod == "001")
                        {
                            // A successful response with no gZip group processes nothing and
                            // leaves the NSU unchanged.
                            if (wsRetConsulta.gZip != null)
                            {
                                // Each entry has its own try, so a failure on one entry is logged
                                // and the loop goes on with the next.
                                foreach (grupoDocCanc xmlCanc in wsRetConsulta.gZip.grupoDoc) {
                                       try
                                        {
                                            using (var xmldocumentoeletronicoRepositorio = new xmldocumentoeletronicoRepositorio(pTransacao.getContext()))
                                            {
                                                // The lookup matches on the access key alone, with
                                                // no document type filter, and uses the first match.
                                                var loadxmldocumentoeletronico = xmldocumentoeletronicoRepositorio.Get(x => x.chaveacesso == xmlCanc.CHV_CTE).FirstOrDefault();
                                                if (loadxmldocumentoeletronico != null)
                                                {
                                                    // Cancellation data is written only once. A document
                                                    // that already has dtcancelamento is left as it is
                                                    // and the repeat is logged as an error.
                                                    if (loadxmldocumentoeletronico.dtcancelamento == null)
                                                    {
                                                        loadxmldocumentoeletronico.dtalt = DateTime.Now;
                                                        loadxmldocumentoeletronico.dtcancelamento = xmlCanc.DT_CANC;
                                                        // Convert.ToInt64 returns 0 for a null protocol
                                                        // string. A non-numeric string throws, which skips
                                                        // the NSU update below and lands in the catch for
                                                        // this entry.
                                                        loadxmldocumentoeletronico.numeroprotocolocancelamento = Convert.ToInt64(xmlCanc.nProt_CANC);
                                                        loadxmldocumentoeletronico.motivocancelamento = "CANCELAMENTO RECEBIDO ATRAVES DA INTEGRAÇÃO VBLOG";
                                                        loadxmldocumentoeletronico.cancelardocumentoidee = 1;
                                                        // Only the five listed columns are written, so other
                                                        // fields on the loaded entity are not persisted by
                                                        // this call.
                                                        xmldocumentoeletronicoRepositorio.Atualizar(loadxmldocumentoeletronico, "dtalt", "dtcancelamento", "numeroprotocolocancelamento", "motivocancelamento", "cancelardocumentoidee");
                                                        xmldocumentoeletronicoRepositorio.SaveAll();
                                                    }
                                                    else
                                                    {
                                                        string sErro = "Já consta dados de cancelamento para este documento.";
                                                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_CTeCancelado", sErro, null, null, null, null, null, null, null, null, null, xmlCanc.nProt_CANC, null, xmlCanc.CHV_CTE);
                                                    }
                                                }
                                                else
                                                {
                                                    string sErro = string.Format("Chave de acesso: {0}, não encontrada.", xmlCanc.CHV_CTE);
                                                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_CTeCancelado", sErro, null, null, null, null, null, null, null, null, null, xmlCanc.nProt_CANC, null, xmlCanc.CHV_CTE);
                                                }
                                            }
                                            // The cursor update runs whether the document was
                                            // found, already cancelled or newly cancelled. It is
                                            // skipped only when the block above threw.
                                            if (!string.IsNullOrEmpty(xmlCanc.NSU))
                                            {
                                                using (var gerenciamentoservico_parametroRepositorio = new gerenciamentoservico_parametroRepositorio(pTransacao.getContext()))
                                                {
                                                    try
                                                    {
                                                        // This is the same parameter row that
                                                        // GerarRequisicaoEnvDocSub reads when it builds the
                                                        // next cancellation request.
                                                        var gerenciamentoservico_parametro = gerenciamentoservico_parametroRepositorio.Find(5, "UltimaNSUImportadaVBLOG_CTeCancelado");
                                                        long iNsuConsulta = Convert.ToInt64(xmlCanc.NSU);
                                                        // An empty stored value counts as 0.
                                                        long iNsuAtual = Convert.ToInt64(string.IsNullOrEmpty(gerenciamentoservico_parametro.valorparametro) ? "0" : gerenciamentoservico_parametro.valorparametro);
                                                        // The cursor only moves forward. For example, if the
                                                        // stored value is 120, an entry with NSU 118 leaves
                                                        // it alone, while NSU 125 stores "125".
                                                        if (iNsuConsulta > iNsuAtual)
                                                        {
                                                            gerenciamentoservico_parametro.valorparametro = xmlCanc.NSU;
                                                            gerenciamentoservico_parametroRepositorio.Atualizar(gerenciamentoservico_parametro, "valorparametro");
                                                            gerenciamentoservico_parametroRepositorio.SaveAll();
                                                            // The in-memory setting is updated only after
                                                            // SaveAll succeeds, so it never runs ahead of the
                                                            // database.
                                                            ParametroSistema.UltimaNSUImportadaVBLOG_CTeCancelado = xmlCanc.NSU;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A failure while updating the cursor is logged with
                                                        // the entry's NSU and key, and processing goes on
                                                        // with the next entry.
                                                        plog.GravarLog(enuTipoLog.Fatal, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_CTeCancelado", null, null, null, null, null, null, null, null, null, null, xmlCanc.NSU, null, xmlCanc.CHV_CTE, null, ex, ConsultarImportarDocumento.EventoWindowsLog, ConsultarImportarDocumento.EventoWindowsFonte);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            plog.GravarLog(enuTipoLog.Fatal, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_CTeCancelado", null, null, null, null, null, null, null, null, null, null, xmlCanc.NSU, null, xmlCanc.CHV_CTE, null, ex, ConsultarImportarDocumento.EventoWindowsLog, ConsultarImportarDocumento.EventoWindowsFonte);
                                        }
                                }
                            }
                        }
                        else
                        {
                            // A non-"001" code ends processing of this response, and the stored
                            // NSU stays unchanged.
                            string sErro = string.Format("Código retorno webservice CTe Cancelado: {0}; Mensagem: {1}", wsRetConsulta.Control.Cod, wsRetConsulta.Control.xDesc);
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_CTeCancelado", sErro);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // This catch also receives exceptions from request building, such as a missing
                // parameter row.
                plog.GravarLog(enuTipoLog.Fatal, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_CTeCancelado", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, ConsultarImportarDocumento.EventoWindowsLog, ConsultarImportarDocumento.EventoWindowsFonte);
            }
        }

        /// <summary>
        /// For every integration record flagged with downloadxmlnfe == 1, finds the stored CTe with
        /// the same access key and passes it to DownloadNFeCTe.
        /// </summary>
        public void ProcessarIntegracaoVBLOG_DownloadNFe(Transacao pTransacao, LogIncluir plog)
        {
            using (var xmlintegracaovblogRepositorio = new xmlintegracaovblogRepositorio(pTransacao.getContext()))
            {
                try
                {
                    // ToList loads the whole flagged set before the loop, so no query stays open
                    // while each record is handled.
                    var xmlIntegracaoVBLOG_DownloadXMLNFe = xmlintegracaovblogRepositorio.Get(x => x.downloadxmlnfe == 1).ToList();
                    foreach (xmlintegracaovblog xmlIntVBLOG in xmlIntegracaoVBLOG_DownloadXMLNFe)
                    {
                        using (var xmldocumentoeletronicoRepositorio = new xmldocumentoeletronicoRepositorio(pTransacao.getContext()))
                        {
                            // Only documents of type CTe match, so a non-CTe document with the
                            // same key is not picked up.
                            var loadxmldocumentoeletronico = xmldocumentoeletronicoRepositorio.Get(x => x.tipodocumento == (int)enumTipoDocumento.CTe && x.chaveacesso == xmlIntVBLOG.chaveacessocte).FirstOrDefault();
                            if (loadxmldocumentoeletronico != null)
                            {
                                DownloadNFeCTe(loadxmldocumentoeletronico, pTransacao, plog);
                            }
                            else
                            {
                                string sErro = string.Format("Chave de acesso: {0}, não encontrada.", xmlIntVBLOG.chaveacessocte);
                                // A record with no matching CTe is logged at Debug level and
                                // skipped.
                                plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_DownloadNFe", sErro, null, null, null, null, null, null, null, null, null, null, null, xmlIntVBLOG.chaveacessocte);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This single catch covers the whole loop, so an exception on one record stops
                    // processing of all remaining records.
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_DownloadNFe", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, ConsultarImportarDocumento.EventoWindowsLog, ConsultarImportarDocumento.EventoWindowsFonte);
                }
            }
        }

        /// <summary>
        /// Collects the authorized XML of subcontracted CTes from recent flagged integration
        /// records and uploads them in batches of at most 50.
        /// </summary>
        private void ProcessarIntegracaoVBLOG_UploadCTe(Transacao pTransacao, LogIncluir plog)
        {
            using (var xmlintegracaovblogRepositorio = new xmlintegracaovblogRepositorio(pTransacao.getContext()))
            {
                try
                {
                    // For example, with a tolerance of 3 days, only records whose dtinc is no
                    // older than three days before the current time are selected.
                    DateTime dDataFiltro = DateTime.Now.AddDays(-ParametroSistema.DiaAnteriorToleranciaUploadCTe);
                    List<LstUploadCTe> lstUploadCTe = new List<LstUploadCTe>();
                    var xmlIntegracaoVBLOG_UploadCTe = xmlintegracaovblogRepositorio.Get(x => x.enviarctesubcontratacao == 1 && x.dtinc >= dDataFiltro).ToList();
                    foreach (xmlintegracaovblog xmlIntVBLOG in xmlIntegracaoVBLOG_UploadCTe)
                    {
                        using (var conhecimentoRepositorio = new conhecimentoRepositorio(pTransacao.getContext()))
                        {
                            // The conhecimento is looked up from the integration key. Its own
                            // chaveacessocte may differ, which is why both keys are kept.
                            var loadconhecimento = conhecimentoRepositorio.BuscarCTeSubContratacao(xmlIntVBLOG.chaveacessocte);
                            if (loadconhecimento != null)
                            {
                                try
                                {
                                    // Only the first row returned by the export function is used.
                                    // If it returns no row, a warning is logged instead.
                                    fnc_documentoeletronico_exportarxml buscarCTe = new fnc_documentoeletronico_exportarxmlFuncao(pTransacao.getContext()).Executar((int)enumTipoDocumento.CTe, loadconhecimento.chaveacessocte, 1, 0, "PROC").FirstOrDefault();
                                    if (buscarCTe != null)
                                    {
                                        LstUploadCTe insertCTe = new LstUploadCTe();
                                        // The integration key and the conhecimento key are both
                                        // carried in the item, while its XML content is what goes
                                        // into the request.
                                        insertCTe.chaveacessoCTeIntegracao = xmlIntVBLOG.chaveacessocte;
                                        insertCTe.chaveacessoCTe = loadconhecimento.chaveacessocte;
                                        insertCTe.conteudoxml = buscarCTe.conteudoxml;

                                        lstUploadCTe.Add(insertCTe);
                                    }
                                    else
                                    {
                                        string sErro = string.Format("Chave de acesso: {0}, não foi possível obter o xml de autorização.", loadconhecimento.chaveacessocte);
                                        plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_UploadCTe", sErro, null, null, null, null, null, null, null, null, null, null, null, xmlIntVBLOG.chaveacessocte);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception while fetching one XML is logged with the
                                    // integration key, and the loop goes on.
                                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_UploadCTe", null, null, null, null, null, null, null, null, null, null, null, null, xmlIntVBLOG.chaveacessocte, null, ex, EventoWindowsLog, EventoWindowsFonte);
                                }

                            }
                            else
                            {
                                string sErro = string.Format("Chave de acesso: {0}, não encontrada.", xmlIntVBLOG.chaveacessocte);
                                plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_UploadCTe", sErro, null, null, null, null, null, null, null, null, null, null, null, xmlIntVBLOG.chaveacessocte);
                            }
                            // The size is checked after every record, so a batch is sent as soon
                            // as it reaches 50. For example, 120 eligible records produce batches
                            // of 50, 50 and then 20 after the loop.
                            if (lstUploadCTe.Count() == 50)
                            {
                                UploadCTeSubcontratacao(lstUploadCTe, pTransacao, plog);
                                // A new list is created rather than cleared, so the list already
                                // passed to UploadCTeSubcontratacao is left as it was.
                                lstUploadCTe = new List<LstUploadCTe>();
                            }
                        }
                    }
                    // Sends the remaining records that did not fill a batch of 50. When nothing is
                    // left, no call is made.
                    if (lstUploadCTe.Count() > 0)
                    {
                        UploadCTeSubcontratacao(lstUploadCTe, pTransacao, plog);
                    }
                }
                catch (Exception ex)
                {
                    // An exception outside the per-record catch, including one from an upload
                    // call, stops the remaining records.
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_UploadCTe", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
                }
            }
        }

        /// <summary>
        /// Builds the envDocSub request with credentials and an NSU. bCancelado decides which
        /// parameter row the NSU comes from.
        /// </summary>
        private string GerarRequisicaoEnvDocSub(Transacao pTransacao, LogIncluir plog, bool bCancelado = false)
        {
            envDocSub reqDocSub = new envDocSub();
            reqDocSub.versao = "1.00";
            reqDocSub.Autentic = new Autentic();
            reqDocSub.Autentic.xCNPJ = ParametroSistema.AutenticacaoUsuarioVBLOG;
            reqDocSub.Autentic.xToken = ParametroSistema.AutenticacaoTokenVBLOG;
            reqDocSub.Control = new Control();
            reqDocSub.Control.tpRet = 1;
            if (bCancelado)
            {
                using (var gerenciamentoservico_parametroRepositorio = new gerenciamentoservico_parametroRepositorio(pTransacao.getContext()))
                {
                    // If Find returns null, reading valorparametro throws and the exception goes
                    // to the caller.
                    var gerenciamentoservico_parametro = gerenciamentoservico_parametroRepositorio.Find(5, "UltimaNSUImportadaVBLOG_CTeCancelado");
                    // An empty stored value sends NSU "0".
                    if (string.IsNullOrEmpty(gerenciamentoservico_parametro.valorparametro))
                        reqDocSub.Control.NSU = "0";
                    else
                        reqDocSub.Control.NSU = gerenciamentoservico_parametro.valorparametro;
                }
            }
            else
            {
                using (var gerenciamentoservico_parametroRepositorio = new gerenciamentoservico_parametroRepositorio(pTransacao.getContext()))
                {
                    // The non-cancelled path reads its own cursor row, "UltimaNSUImportadaVBLOG",
                    // separately from the cancellation cursor.
                    var gerenciamentoservico_parametro = gerenciamentoservico_parametroRepositorio.Find(5, "UltimaNSUImportadaVBLOG");
                    if (string.IsNullOrEmpty(gerenciamentoservico_parametro.valorparametro))
                        reqDocSub.Control.NSU = "0";
                    else
                        reqDocSub.Control.NSU = gerenciamentoservico_parametro.valorparametro;
                }
            }
            string sXML = reqDocSub.Serialize().InnerXml;
            // Three nested replacements strip the xsi and xsd namespace declarations, then the
            // text "<?xml version="1.0" encoding=", then the remaining "utf-8"?>. This turns <?xml
            // version="1.0" encoding="utf-8"?><envDocSub xmlns:xsi=...> into <envDocSub ...>. The
            // declaration is removed only when its encoding text is exactly "utf-8" in lowercase.
            string sXMLReq = Regex.Replace(Regex.Replace(Regex.Replace(sXML, "(xmlns:xsi|xmlns:xsd)=\"http://www.w3.org/2001/(XMLSchema-instance|XMLSchema)\"", ""), "<\\?xml version=\"1.0\" encoding=", ""), "\"utf-8\"\\?>", "");
            return sXMLReq;
        }

        /// <summary>
        /// Builds the request that asks for one NFe by its access key, with tpRet 0 instead of the
        /// 1 used for the NSU requests.
        /// </summary>
        private string GerarRequisicaoEnvDocSubNFe(string pChaveAcessoNFe)
        {
            envDocSubNFe reqDocSub = new envDocSubNFe();
            reqDocSub.versao = "1.00";
            reqDocSub.Autentic = new Autentic();
            reqDocSub.Autentic.xCNPJ = ParametroSistema.AutenticacaoUsuarioVBLOG;
            reqDocSub.Autentic.xToken = ParametroSistema.AutenticacaoTokenVBLOG;
            reqDocSub.Control = new ControlNFe();
            reqDocSub.Control.tpRet = 0;
            reqDocSub.Control.chaveNFe = pChaveAcessoNFe;
            string sXML = reqDocSub.Serialize().InnerXml;
            // Applies the same namespace and declaration stripping as GerarRequisicaoEnvDocSub.
            string sXMLReq = Regex.Replace(Regex.Replace(Regex.Replace(sXML, "(xmlns:xsi|xmlns:xsd)=\"http://www.w3.org/2001/(XMLSchema-instance|XMLSchema)\"", ""), "<\\?xml version=\"1.0\" encoding=", ""), "\"utf-8\"\\?>", "");
            return sXMLReq;
        }

        /// <summary>
        /// Builds the recepDocSub upload request, embedding each collected CTe XML as a parsed
        /// document.
        /// </summary>
        private string GerarRequisicaoEnvDocSubUploadCTe(List<LstUploadCTe> pUploadCTe)
        {
            recepDocSub reqDocSub = new recepDocSub();
            reqDocSub.versao = "1.00";
            reqDocSub.Autentic = new Autentic();
            reqDocSub.Autentic.xCNPJ = ParametroSistema.AutenticacaoUsuarioVBLOG;
            reqDocSub.Autentic.xToken = ParametroSistema.AutenticacaoTokenVBLOG;
            reqDocSub.Control = new ControlUpLoadCTe();
            // The request gets one grupoDoc per item, in the same order as the input list.
            reqDocSub.Control.grupoDoc = new List<grupoDoc>();
            foreach (var xmlCte in pUploadCTe)
            {
                grupoDoc insert = new grupoDoc();
                insert.xXMLCTe = new XmlDocument();
                // LoadXml throws if the stored content is not well-formed XML. Nothing here
                // catches that, so one bad item stops the whole batch from being built.
                insert.xXMLCTe.LoadXml(xmlCte.conteudoxml);
                reqDocSub.Control.grupoDoc.Add(insert);
            }
            string sXML = reqDocSub.Serialize().InnerXml;
            // The declaration is stripped only where the exact prefix and "utf-8" tail appear.
            string sXMLReq = Regex.Replace(Regex.Replace(Regex.Replace(sXML, "(xmlns:xsi|xmlns:xsd)=\"http://www.w3.org/2001/(XMLSchema-instance|XMLSchema)\"", ""), "<\\?xml version=\"1.0\" encoding=", ""), "\"utf-8\"\\?>", "");
            return sXMLReq;
        }
    }
}
