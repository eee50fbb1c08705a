/*
 * Reads an NF-e, CT-e or MDF-e XML, or a processed event for one of these, and records it in the
 * xmldocumentoeletronico table through the caller's Transacao. IncluirXmlDocumentoEletronico first
 * probes for the root info tag in a fixed order to learn the document type and whether the file is
 * an event. For a cancellation event (tpEvento 110111) it writes the cancellation date, protocol
 * and reason onto every stored row with that access key that has no cancellation protocol yet. For
 * a plain document it extracts the key, layout version and issuer CNPJ/CPF, and inserts a row
 * unless the key is already stored; extraction failures and exceptions are written through
 * LogIncluir and yield null. ThreadImportarDocumentoEletronicoEmitido is a worker entry point that
 * creates its own Transacao and LogIncluir, binds the log to the transaction, and hands both to
 * ProcessarImportarDocumentoEletronicoEmitido.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Funcoes;
using Repositorio.DAL.Repositorios;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Util;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DrateVio.Tools.Helpers;
using System.Web.Services;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using Repositorio.Services.DraleMexService;

namespace Repositorio.Services.DraleMexService
{
    public partial class ConsultarImportarDocumento
    {
        /// <summary>
        /// Returns the access key on success, including when the key was already imported. Returns
        /// null when the XML cannot be classified, a required field is missing or an exception
        /// occurs. Returns an empty string for an event whose tpEvento is not 110111, because
        /// lRetorno is only set on the cancellation path. The insurer values are copied onto a new
        /// row as given, and pNSU only appears in the exception log.
        /// </summary>
        private string IncluirXmlDocumentoEletronico(Transacao pTransacao, LogIncluir plog, int pGrupo, int pEmpresa, int pFilial, XmlDocument pXML, string pNomeArquivo, int pTipoInclusaoXmlDocumentoEletronico, string pNomeSeguradora = null, string pCNPJSeguradora = null, string pNumeroApoliceSeguradora = null, string pProtocoloAverbacaoSeguradora = null, string pNSU = null)
        {
            // Declared outside the try so the catch block can log whatever key had been extracted
            // before the failure.
            string chaveacesso = "";

            try
            {
                string lRetorno = "";
                XmlNode lInf = null;
                string lCnpz = "";
                string lVersaoLayout = "";
                int lTipoDocumento = 0;
                bool lEvento = false;

                // XmlNodeList's indexer returns null for an index past the end, so each probe
                // yields null instead of throwing when the tag is absent. GetElementsByTagName
                // matches the qualified name, so a prefixed tag would not match.
                lInf = pXML.GetElementsByTagName("infCte")[0];
                if (lInf != null)
                {
                    lTipoDocumento = (int)enumTipoDocumento.CTe; //cte
                    lEvento = false;
                }

                // The probes run in the order CT-e, CT-e event, NF-e, NF-e event, MDF-e, MDF-e
                // event and stop at the first hit, so lTipoDocumento and lEvento describe the tag
                // that was found. An XML holding tags of several kinds is classified by the
                // earliest one in this order.
                if (lInf == null)
                {
                    lInf = pXML.GetElementsByTagName("procEventoCTe")[0];
                    lTipoDocumento = (int)enumTipoDocumento.CTe; //cte
                    lEvento = true;
                }

                if (lInf == null)
                {
                    lInf = pXML.GetElementsByTagName("infNFe")[0];
                    // 12 is the NF-e type code used throughout this method in place of an enum
                    // member.
                    lTipoDocumento = 12; //nfe
                    lEvento = false;
                }

                if (lInf == null)
                {
                    lInf = pXML.GetElementsByTagName("procEventoNFe")[0];
                    lTipoDocumento = 12; //nfe
                    lEvento = true;
                }

                if (lInf == null)
                {
                    lInf = pXML.GetElementsByTagName("infMDFe")[0];
                    lTipoDocumento = (int)enumTipoDocumento.MDFe; //mdfe
                    lEvento = false;
                }

                if (lInf == null)
                {
                    lInf = pXML.GetElementsByTagName("procEventoMDFe")[0];
                    lTipoDocumento = (int)enumTipoDocumento.MDFe; //mdfe
                    lEvento = true;
                }

                if (lInf == null)
                {
                    string lResumeTextoLog = String.Format("Não foi possível obter a tag principal do xml contido no arquivo: {0}, conteúdo: {1}.", pNomeArquivo, pXML.InnerXml);
                    plog.GravarLog(enuTipoLog.Error, ToString() + ".IncluirXmlDocumentoEletronico", lResumeTextoLog, null, null, pGrupo, pEmpresa, pFilial);
                    return null;
                }
                else
                {
                    // For events the probed tag only selects the type and the event flag; the data
                    // itself is read from the first infEvento element in the document.
                    if (lEvento)
                    {
                        lInf = pXML.GetElementsByTagName("infEvento")[0];
                        if (lInf == null)
                        {
                            string lResumeTextoLog = String.Format("Não foi possível obter a tag principal do xml contido no arquivo: {0}, conteúdo: {1}.", pNomeArquivo, pXML.InnerXml);
                            plog.GravarLog(enuTipoLog.Error, ToString() + ".IncluirXmlDocumentoEletronico", lResumeTextoLog, null, null, pGrupo, pEmpresa, pFilial);
                            return null;
                        }
                        else
                        {
                            XmlNode lTpEvento = null;

                            // An XPath starting with // is evaluated from the document root even
                            // when called on lInf, so this query and the later ones return the
                            // first match anywhere in the XML, not only inside infEvento.
                            lTpEvento = lInf.SelectSingleNode("//*[local-name()='tpEvento']");

                            string lTpEventoAux = "";
                            if (lTpEvento != null)
                            {
                                lTpEventoAux = lTpEvento.InnerXml;
                            }

                            //evento de cancelamento
                            if (lTpEventoAux == "110111")
                            {
                                // Only cancellation events (tpEvento 110111) are acted on. The key
                                // element name differs by type, and chMDFe is the fallback for any
                                // type that is neither CT-e nor NF-e.
                                string lTextConsultaChaveAcesso = null;

                                if (lTipoDocumento == (int)enumTipoDocumento.CTe)
                                    lTextConsultaChaveAcesso = "//*[local-name()='chCTe']";
                                else if (lTipoDocumento == 12)
                                    lTextConsultaChaveAcesso = "//*[local-name()='chNFe']";
                                else
                                    lTextConsultaChaveAcesso = "//*[local-name()='chMDFe']";

                                XmlNode lChCTe = lInf.SelectSingleNode(lTextConsultaChaveAcesso);

                                chaveacesso = lChCTe.InnerXml;

                                if (String.IsNullOrEmpty(chaveacesso))
                                {
                                    string lResumeTextoLog = String.Format("Não foi possível obter a chave de acesso do xml contido no arquivo: {0}, conteúdo: {1}.", pNomeArquivo, pXML.InnerXml);
                                    plog.GravarLog(enuTipoLog.Error, ToString() + ".IncluirXmlDocumentoEletronico", lResumeTextoLog, null, null, pGrupo, pEmpresa, pFilial);
                                    return null;
                                }

                                XmlNode lDhEvento = null;
                                lDhEvento = lInf.SelectSingleNode("//*[local-name()='dhEvento']");

                                DateTime? lDtCancelamento = null;
                                if (lDhEvento != null)
                                {
                                    // dhEvento may carry a UTC offset; the regex keeps only the
                                    // first yyyy-MM-ddTHH:mm:ss run, so a value ending in -03:00
                                    // is parsed as its clock time with the offset discarded.
                                    Regex reg = new Regex(@"(\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2})", RegexOptions.Compiled);
                                    Match match = reg.Match(lDhEvento.InnerText);
                                    if (match.Success)
                                    {
                                        try
                                        {
                                            System.Globalization.CultureInfo lProvider = new System.Globalization.CultureInfo("pt-BR");
                                            // A parse failure, for example month 13, is swallowed
                                            // and leaves lDtCancelamento null, so the check below
                                            // rejects the file.
                                            lDtCancelamento = System.DateTime.ParseExact(match.Groups[1].Value, "yyyy-MM-dd'T'HH:mm:ss", lProvider);
                                        }
                                        catch (Exception) { }
                                    }
                                }

                                if (lDtCancelamento == null)
                                {
                                    string lResumeTextoLog = String.Format("Não foi possível obter a data do evento de cancelamento contido no arquivo: {0}, conteúdo: {1}.", pNomeArquivo, pXML.InnerXml);
                                    plog.GravarLog(enuTipoLog.Error, ToString() + ".IncluirXmlDocumentoEletronico", lResumeTextoLog, null, null, pGrupo, pEmpresa, pFilial);
                                    return null;
                                }

                                string lTextConsultaJustificativa = null;

                                // In CT-e and MDF-e cancellation events the reason and protocol
                                // sit inside an evCancCTe or evCancMDFe element under detEvento.
                                // In NF-e events they are direct children of detEvento, which is
                                // why there are three paths here and three for the protocol below.
                                if (lTipoDocumento == (int)enumTipoDocumento.CTe)
                                    lTextConsultaJustificativa = "//*[local-name()='detEvento']/*[local-name()='evCancCTe']/*[local-name()='xJust']";
                                else if (lTipoDocumento == 12)
                                    lTextConsultaJustificativa = "//*[local-name()='detEvento']/*[local-name()='xJust']";
                                else
                                    lTextConsultaJustificativa = "//*[local-name()='detEvento']/*[local-name()='evCancMDFe']/*[local-name()='xJust']";

                                XmlNode lxJust = lInf.SelectSingleNode(lTextConsultaJustificativa);

                                string lJustificativa = "";
                                if (lxJust != null)
                                {
                                    lJustificativa = lxJust.InnerXml;
                                }

                                // A missing xJust node and an empty one are both rejected, since
                                // lJustificativa starts as an empty string.
                                if (String.IsNullOrEmpty(lJustificativa))
                                {
                                    string lResumeTextoLog = String.Format("Não foi possível obter a justificafiva do cancelamento contido no arquivo: {0}, conteúdo: {1}.", pNomeArquivo, pXML.InnerXml);
                                    plog.GravarLog(enuTipoLog.Error, ToString() + ".IncluirXmlDocumentoEletronico", lResumeTextoLog, null, null, pGrupo, pEmpresa, pFilial);
                                    return null;
                                }

                                string lTextConsultaProtocolo = null;

                                if (lTipoDocumento == (int)enumTipoDocumento.CTe)
                                    lTextConsultaProtocolo = "//*[local-name()='detEvento']/*[local-name()='evCancCTe']/*[local-name()='nProt']";
                                else if (lTipoDocumento == 12)
                                    lTextConsultaProtocolo = "//*[local-name()='detEvento']/*[local-name()='nProt']";
                                else
                                    lTextConsultaProtocolo = "//*[local-name()='detEvento']/*[local-name()='evCancMDFe']/*[local-name()='nProt']";

                                XmlNode lnProt = lInf.SelectSingleNode(lTextConsultaProtocolo);

                                // A missing node, non-numeric text or a value beyond the long
                                // range all leave lProtocolo at 0, which is treated as no protocol
                                // and rejects the file.
                                long lProtocolo = 0;
                                if (lnProt != null)
                                {
                                    long.TryParse(lnProt.InnerXml, out lProtocolo);
                                }

                                if (lProtocolo == 0)
                                {
                                    string lResumeTextoLog = String.Format("Não foi possível obter o número do protocolo do cancelamento contido no arquivo: {0}, conteúdo: {1}.", pNomeArquivo, pXML.InnerXml);
                                    plog.GravarLog(enuTipoLog.Error, ToString() + ".IncluirXmlDocumentoEletronico", lResumeTextoLog, null, null, pGrupo, pEmpresa, pFilial);
                                    return null;
                                }

                                // Set before the update, so a successful cancellation returns the
                                // key even when no stored row matched it.
                                lRetorno = chaveacesso;

                                using (xmldocumentoeletronicoRepositorio lRepositorioImportado = new xmldocumentoeletronicoRepositorio(pTransacao.getContext()))
                                {
                                    // The filter uses the key alone, across every grupo, empresa
                                    // and filial. It skips rows that already have a cancellation
                                    // protocol, so a second import of the same cancellation finds
                                    // nothing to change.
                                    var listxmlImportado = lRepositorioImportado.Get(x => x.chaveacesso == chaveacesso && x.numeroprotocolocancelamento == null).ToList();

                                    foreach (xmldocumentoeletronico lItem in listxmlImportado)
                                    {
                                        // Each row is reloaded by its full key (grupo, empresa,
                                        // filial, sequencia) before editing, and Atualizar is
                                        // given the names of the five columns set here.
                                        xmldocumentoeletronico lxmlAlterado = lRepositorioImportado.Find(lItem.grupo, lItem.empresa, lItem.filial, lItem.sequencia);
                                        lxmlAlterado.dtalt = DateTime.Now;
                                        lxmlAlterado.dtcancelamento = lDtCancelamento;
                                        lxmlAlterado.numeroprotocolocancelamento = lProtocolo;
                                        lxmlAlterado.motivocancelamento = lJustificativa;
                                        lxmlAlterado.cancelardocumentoidee = 1;
                                        lRepositorioImportado.Atualizar(lxmlAlterado, new string[] { "dtalt", "dtcancelamento", "numeroprotocolocancelamento", "motivocancelamento", "cancelardocumentoidee" });
                                    }

                                    // A single SaveAll after the loop persists the updates for
                                    // every matched row.
                                    lRepositorioImportado.SaveAll();
                                }
                            }

                        }
                    }

                    if (!lEvento)
                    {
                        if (lTipoDocumento == 12)
                        {
                            // The Id attribute is the type prefix followed by the access key, so
                            // removing NFe, CTe or MDFe leaves only the key. For example, "NFe"
                            // followed by 44 digits becomes the 44 digits.
                            lVersaoLayout = lInf.Attributes["versao"].Value;
                            chaveacesso = lInf.Attributes["Id"].Value;
                            chaveacesso = chaveacesso.Replace("NFe", "");
                            // The ?. operator turns a missing emitter CNPJ/CPF into null, which
                            // the emptiness check below rejects. As with the event queries, the //
                            // path searches the whole document.
                            lCnpz = lInf.SelectSingleNode("//*[local-name()='emit']/*[local-name()='CNPJ' or local-name()='CPF']")?.InnerXml;
                        }
                        else if (lTipoDocumento == (int)enumTipoDocumento.CTe)
                        {
                            lVersaoLayout = lInf.Attributes["versao"].Value;
                            chaveacesso = lInf.Attributes["Id"].Value;
                            chaveacesso = chaveacesso.Replace("CTe", "");
                            lCnpz = lInf.SelectSingleNode("//*[local-name()='emit']/*[local-name()='CNPJ' or local-name()='CPF']")?.InnerXml;
                        }
                        else
                        {
                            lVersaoLayout = lInf.Attributes["versao"].Value;
                            chaveacesso = lInf.Attributes["Id"].Value;
                            chaveacesso = chaveacesso.Replace("MDFe", "");
                            lCnpz = lInf.SelectSingleNode("//*[local-name()='emit']/*[local-name()='CNPJ' or local-name()='CPF']")?.InnerXml;
                        }

                        // The checks run in the order key, layout version, issuer. Each logs the
                        // file name and full XML before returning null, and the last two also log
                        // the key.
                        if (String.IsNullOrEmpty(chaveacesso))
                        {
                            string lResumeTextoLog = String.Format("Não foi possível obter a chave de acesso do xml contido no arquivo: {0}, conteúdo: {1}.", pNomeArquivo, pXML.InnerXml);
                            plog.GravarLog(enuTipoLog.Error, ToString() + ".IncluirXmlDocumentoEletronico", lResumeTextoLog, null, null, pGrupo, pEmpresa, pFilial);
                            return null;
                        }

                        if (String.IsNullOrEmpty(lVersaoLayout))
                        {
                            string lResumeTextoLog = String.Format("Não foi possível obter a versão do layout do xml contido no arquivo: {0}, conteúdo: {1}, chaveacesso: {2}.", pNomeArquivo, pXML.InnerXml, chaveacesso);
                            plog.GravarLog(enuTipoLog.Error, ToString() + ".IncluirXmlDocumentoEletronico", lResumeTextoLog, null, null, pGrupo, pEmpresa, pFilial);
                            return null;
                        }

                        if (String.IsNullOrEmpty(lCnpz))
                        {
                            string lResumeTextoLog = String.Format("Não foi possível obter o cnpj do emissor do xml contido no arquivo: {0}, conteúdo: {1}, chaveacesso: {2}.", pNomeArquivo, pXML.InnerXml, chaveacesso);
                            plog.GravarLog(enuTipoLog.Error, ToString() + ".IncluirXmlDocumentoEletronico", lResumeTextoLog, null, null, pGrupo, pEmpresa, pFilial);
                            return null;
                        }

                        // Set before the lookup, so a file whose key already exists still returns
                        // the key and leaves only a Debug log entry.
                        lRetorno = chaveacesso;

                        using (xmldocumentoeletronicoRepositorio lRepositorioImportado = new xmldocumentoeletronicoRepositorio(pTransacao.getContext()))
                        {
                            // Deduplication uses the access key alone, regardless of grupo,
                            // empresa and filial, so a document imported under one branch is not
                            // inserted again for another.
                            var lxmlImportado = lRepositorioImportado.Get(x => x.chaveacesso == chaveacesso).FirstOrDefault();

                            if (lxmlImportado == null)
                            {
                                xmldocumentoeletronico lxmlInclusao = new xmldocumentoeletronico();
                                lxmlInclusao.grupo = pGrupo;
                                lxmlInclusao.empresa = pEmpresa;
                                lxmlInclusao.filial = pFilial;
                                // The sequencia part of the row key comes from fnc_sequenceFuncao
                                // for this table and the given grupo, empresa and filial, on the
                                // same context as the transaction.
                                lxmlInclusao.sequencia = new fnc_sequenceFuncao(pTransacao.getContext()).Executar("xmldocumentoeletronico", pGrupo, pEmpresa, pFilial);
                                lxmlInclusao.dtinc = DateTime.Now;
                                lxmlInclusao.tipodocumento = lTipoDocumento;
                                lxmlInclusao.cnpjcpfcodigoemissor = lCnpz;
                                lxmlInclusao.versaolayout = lVersaoLayout;
                                lxmlInclusao.chaveacesso = chaveacesso;
                                // pXML.InnerXml is the whole document text, so any proc wrapper
                                // around the info element is stored as well.
                                lxmlInclusao.conteudoxml = pXML.InnerXml;
                                lxmlInclusao.tipoinclusao = pTipoInclusaoXmlDocumentoEletronico;
                                lxmlInclusao.operacao = (short)enuIDEEProcessar.IncluirDocumentoEletronico;
                                lxmlInclusao.geradodocumentoidee = 2;

                                lxmlInclusao.cnpjcpfcodigoseguradora = pCNPJSeguradora;
                                lxmlInclusao.nomeseguradora = pNomeSeguradora;
                                lxmlInclusao.numeroapoliceseguradora = pNumeroApoliceSeguradora;
                                lxmlInclusao.protocoloaverbacaoseguradora = pProtocoloAverbacaoSeguradora;

                                // The insert is delegated to the repository, and unlike the
                                // cancellation path no SaveAll is called here.
                                lRepositorioImportado.IncluirXmlDocumentoEletronico(lxmlInclusao);
                            }
                            else
                            {
                                string lResumeTextoLog = String.Format("Xml já importado, chaveacesso: {0}, arquivo: {1}.", chaveacesso, pNomeArquivo);
                                plog.GravarLog(enuTipoLog.Debug, ToString() + ".IncluirXmlDocumentoEletronico", lResumeTextoLog, null, null, pGrupo, pEmpresa, pFilial);
                            }
                        }
                    }
                }

                return lRetorno;
            }
            catch (Exception lEx)
            {
                // The exception is logged with the NSU and whatever key was set so far, which is
                // still empty if the failure happened before the key was read.
                plog.GravarLog(enuTipoLog.Error, ToString() + ".IncluirXmlDocumentoEletronico", null, null, null, pGrupo, pEmpresa, pFilial, null, null, null, null, pNSU, null, chaveacesso, null, lEx, EventoWindowsLog, EventoWindowsFonte);
                return null;
            }
        }

        /// <summary>
        /// Catches every exception, so a failure ends this worker's run without propagating out of
        /// the thread.
        /// </summary>
        private void ThreadImportarDocumentoEletronicoEmitido(int pGrupo, int pEmpresa, int pFilial,  int pUnidade)
        {
            try
            {
                // The using disposes the Transacao when processing returns or throws.
                using (Transacao lTransacao = new Transacao())
                {
                    LogIncluir lLog = new LogIncluir(enuCodigoServico.IDEEService, EventoWindowsLog, EventoWindowsFonte, lTransacao.getContext());
                    // The transaction's procedure log is pointed at lLog.GravaLog before any
                    // processing starts, so log calls routed through the transaction reach this
                    // service's log.
                    lTransacao.SetProcedureLog(lLog.GravaLog);

                    ProcessarImportarDocumentoEletronicoEmitido(lTransacao, lLog);
                }
            }
            catch (Exception lEx)
            {
                // Writes to the Windows event log because lLog exists only inside the using block,
                // and it may never have been created if the failure happened while opening the
                // transaction.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, lEx);
            }
        }
    }
}
