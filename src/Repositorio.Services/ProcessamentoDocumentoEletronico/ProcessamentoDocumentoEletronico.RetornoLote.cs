/*
 * Polls the EDIWS web service for the outcome of electronic-document lots and of single documents,
 * logs what comes back, and records a retry attempt for each outcome. processarRetornoEnvioLote
 * asks for a lot's result by its delivery receipt number. It logs the lot-level message, then
 * walks the lot's stored documents, logging each one and sending accepted CT-e documents on to
 * insurance averbação. SincronizarLoteDocumento looks up one document by its access key and flags
 * a failure when the returned XML reports situacao ERRO. Both methods end by handing their error
 * flag to RegistraQtdDeTentativas, which is the only state change made here.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Averbacao;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Services.WS.Drateviovirtual2;
using System;
using System.Linq;
using System.Web.Services;
using System.Xml;

namespace Repositorio.Services.ProcessamentoDocumentoEletronico
{
    public partial class ProcessamentoDocumentoEletronico
    {
        /// <summary>
        /// Checks the lot's delivery receipt, then reads the lot result and reports each of its
        /// documents. Both the lot record (docEleLote) and the company configuration must be
        /// non-null. docEleLote.usuario must hold a value, because every automatic-document log
        /// call reads usuario.Value. The bSleep parameter is not read in this method. The attempt
        /// is always registered once, either through the early return or through the final call
        /// after the finally block.
        /// </summary>
        private void processarRetornoEnvioLote(documentoeletronicolote docEleLote, empresa_configuracao empresa_configuracao, Transacao pTransacao, LogIncluir plog, bool bSleep = true)
        {
            // Stays false unless the lot message is not one of the two accepted texts or an
            // exception is caught. It is not set by individual document failures inside the loop.
            bool lErro = false;
            // The proxy is built before the try so the catch block can still read its Url, and so
            // the finally block can dispose it.
            DrateVioVirtual2 wsdratevio = new DrateVioVirtual2();
            // cUrlWebService is joined to the relative service path with no separator added, so it
            // must already end with one.
            wsdratevio.Url = cUrlWebService + "DrateVio/EDIWS/DrateVioVirtual2.asmx";
            wsdratevio.Timeout = 600000;//10 minuto
            // The averbação proxy is only used for CT-e documents that have a matching insurance
            // record. Its endpoint is passed on each call rather than set on the proxy.
            Averbacao.Averbacao WsAverbacao = new Averbacao.Averbacao();
            string cUrlWebServiceWS = cUrlWebService + "DrateVio/EDIWS/Averbacao.asmx";
            try
            {
                RetornoDrateVioVirtual2 Retorno;

                // Without a receipt number the service cannot be queried. The warning goes to both
                // logs, the attempt is counted as an error, and the method returns at once.
                if (!docEleLote.numeroreciboentrega.HasValue)
                {
                    string lErroProc = "Não é possível consultar o retorno do Lote, número do recibo não informado.";
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".processarRetornoEnvioLote", lErroProc, null, 158, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, null, docEleLote.tipodocumento, docEleLote.numerolote, docEleLote.uf, null);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.ErroJobWS, this.ToString() + ".processarRetornoEnvioLote", lErroProc, docEleLote.usuario.Value, 158, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, docEleLote.tipodocumento, null, docEleLote.numerolote, docEleLote.uf, null);
                    // The early return is inside the try, so the finally block still disposes the
                    // proxy. The RegistraQtdDeTentativas call at the end of the method is skipped,
                    // so the attempt is recorded only once.
                    RegistraQtdDeTentativas(true, pTransacao, plog, docEleLote);
                    return;
                }
                // If Retorno or its Mensagem comes back null, the ToUpper call below throws. The
                // catch block then logs it and counts it as an error.
                Retorno = wsdratevio.RetornoRecepcaoDocumentoEletronicoLote(empresa_configuracao.chaveacessowebservicedocumentoeletronico, docEleLote.tipodocumento, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, docEleLote.numeroreciboentrega.Value);

                // The match is case-insensitive through ToUpper, but the text must match exactly.
                // For example, "Lote processado" passes, while "Lote processado com sucesso" is
                // treated as an error.
                if (!(Retorno.Mensagem.ToUpper() == "LOTE PROCESSADO" || Retorno.Mensagem.ToUpper() == "ARQUIVO PROCESSADO"))
                {
                    // The format has seven slots. Slot 0 is filled with a fixed literal, and slots
                    // 1 to 6 get the document type, grupo, empresa, filial, unidade and receipt
                    // number.
                    string cAvisoProc = "Retorno do EDIWS método \"RetornoRecepcaoDocumentoEletronicoLote\" paramêtros({0},{1},{2},{3},{4},{5},{6}): ";
                    cAvisoProc = string.Format(cAvisoProc, "xxx", docEleLote.tipodocumento, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, docEleLote.numeroreciboentrega.Value) + Environment.NewLine + Retorno.Mensagem;

                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".processarRetornoEnvioLote", cAvisoProc, null, 158, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, null, docEleLote.tipodocumento, docEleLote.numerolote, docEleLote.uf, null);
                    plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.ErroJobWS, this.ToString() + ".processarRetornoEnvioLote", cAvisoProc, docEleLote.usuario.Value, 158, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, docEleLote.tipodocumento, null, docEleLote.numerolote, docEleLote.uf, null);

                    // Marking the error does not stop processing. The document loop below still
                    // runs, so the per-document statuses are logged even when the lot message was
                    // rejected.
                    lErro = true;
                }
                else
                {
                    // An accepted lot is logged only at Info level in the general log. Nothing is
                    // written to the automatic-document log here.
                    string cAvisoProc = "Retorno do EDIWS método \"RetornoRecepcaoDocumentoEletronicoLote\" paramêtros({0},{1},{2},{3},{4},{5},{6}): ";
                    cAvisoProc = string.Format(cAvisoProc, "xxx", docEleLote.tipodocumento, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, docEleLote.numeroreciboentrega.Value) + Environment.NewLine + Retorno.Mensagem;

                    plog.GravarLog(enuTipoLog.Info, this.ToString() + ".processarRetornoEnvioLote", cAvisoProc, null, 158, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, null, docEleLote.tipodocumento, docEleLote.numerolote, docEleLote.uf, null);
                }

                // The using block disposes this repository even if a web-service call inside the
                // loop throws.
                using (documentoeletronicolote_documentoRepositorio documentoeletronicolote_documentoBusiness = new documentoeletronicolote_documentoRepositorio(plog.GravaLog))
                {
                    //Retorno dos documentos do Lote
                    foreach (documentoeletronicolote_documento docEleLoteDoc in documentoeletronicolote_documentoBusiness.Get(x => x.grupo == docEleLote.grupo
                                               && x.empresa == docEleLote.empresa && x.uf == docEleLote.uf
                                               && x.tipodocumento == docEleLote.tipodocumento && x.numerolote == docEleLote.numerolote).ToList())
                    {

                        // Only situacao 3 is handled as a success. Every other value, including
                        // those not otherwise listed, is logged as a warning and an
                        // automatic-document error, and averbação is not attempted.
                        if (docEleLoteDoc.situacao != 3)
                        {
                            string cMensagemLog = "Retorno do EDIWS método \"RetornoRecepcaoDocumentoEletronicoLote\" paramêtros({0},{1},{2},{3},{4},{5},{6}): ";
                            // The lot's keys fill the parameter list, but the second line of the
                            // message is the document's own descricaostatusresposta, not the lot
                            // message.
                            cMensagemLog = string.Format(cMensagemLog, "xxx", docEleLote.tipodocumento, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, docEleLote.numeroreciboentrega.Value) + Environment.NewLine + docEleLoteDoc.descricaostatusresposta;

                            plog.GravarLog(enuTipoLog.Warning
                                , this.ToString() + ".processarRetornoEnvioLote", cMensagemLog
                                , null
                                , docEleLoteDoc.tipodocumento
                                , docEleLoteDoc.grupo
                                , docEleLoteDoc.empresa
                                , docEleLoteDoc.filialdocumento
                                , docEleLoteDoc.unidadedocumento
                                , docEleLoteDoc.diferenciadornumerodocumento
                                , docEleLoteDoc.seriedocumento
                                , (docEleLoteDoc.numerosequenciadocumento == null ? default(long?) : ((long)docEleLoteDoc.numerosequenciadocumento))
                                , null);
                            // This is recorded against the lot's user, because the document row's
                            // own user is not used.
                            plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.ErroJobWS
                                , this.ToString() + ".processarRetornoEnvioLote", cMensagemLog
                                , docEleLote.usuario.Value
                                , docEleLoteDoc.tipodocumento
                                , docEleLoteDoc.grupo
                                , docEleLoteDoc.empresa
                                , docEleLoteDoc.filialdocumento
                                , docEleLoteDoc.unidadedocumento
                                , docEleLoteDoc.diferenciadornumerodocumento
                                , docEleLoteDoc.seriedocumento
                                , (docEleLoteDoc.numerosequenciadocumento == null ? default(long?) : ((long)docEleLoteDoc.numerosequenciadocumento))
                                , null);
                        }
                        else
                        {
                            string cMensagemLog = "Retorno do EDIWS método \"RetornoRecepcaoDocumentoEletronicoLote\" paramêtros({0},{1},{2},{3},{4},{5},{6}): ";
                            cMensagemLog = string.Format(cMensagemLog, "xxx", docEleLote.tipodocumento, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, docEleLote.numeroreciboentrega.Value) + Environment.NewLine + docEleLoteDoc.descricaostatusresposta;

                            // This is the success path. It gets an Info entry in the general log
                            // only, and then CT-e documents go on to averbação.
                            plog.GravarLog(enuTipoLog.Info
                                , this.ToString() + ".processarRetornoEnvioLote", cMensagemLog
                                , null
                                , docEleLoteDoc.tipodocumento
                                , docEleLoteDoc.grupo
                                , docEleLoteDoc.empresa
                                , docEleLoteDoc.filialdocumento
                                , docEleLoteDoc.unidadedocumento
                                , docEleLoteDoc.diferenciadornumerodocumento
                                , docEleLoteDoc.seriedocumento
                                , (docEleLoteDoc.numerosequenciadocumento == null ? default(long?) : ((long)docEleLoteDoc.numerosequenciadocumento))
                                , null);

                            // Verifica se é seguro
                            if (docEleLoteDoc.tipodocumento == (int)enumTipoDocumento.CTe)
                            {
                                // This repository is created once per accepted CT-e document and
                                // disposed explicitly after the lookup and the web-service call.
                                averbacaoseguroRepositorio averbacaoseguroBusiness = new averbacaoseguroRepositorio(plog.GravaLog);
                                // The query matches the insurance record on evento 1, situacao 1,
                                // CT-e type and the document's full key: grupo, empresa, filial,
                                // unidade, diferenciador, série and number. If several records
                                // match, the first one returned is used.
                                averbacaoseguro tEntidadeSeguro = averbacaoseguroBusiness.Get(x => x.evento == 1
                                                                                                && x.situacao == 1 && x.tipodocumento == (int)enumTipoDocumento.CTe
                                                                                                && x.grupo == docEleLoteDoc.grupo && x.empresa == docEleLoteDoc.empresa
                                                                                                && x.filialaverbacao == docEleLoteDoc.filialdocumento
                                                                                                && x.unidadeaverbacao == docEleLoteDoc.unidadedocumento
                                                                                                && x.diferenciadornumerodocumento == docEleLoteDoc.diferenciadornumerodocumento
                                                                                                && x.seriedocumento == docEleLoteDoc.seriedocumento
                                                                                                && x.numerodocumento == docEleLoteDoc.numerosequenciadocumento).ToList().FirstOrDefault();

                                // When no pending record exists, the document is simply skipped
                                // and no log entry is written.
                                if (tEntidadeSeguro != null)
                                {
                                    // The averbação call is made with only grupo, empresa and
                                    // sequencia of the insurance record, along with the EDIWS
                                    // endpoint and the company's access key.
                                    Averbacao.Averbacao.retornoaverbardocumento ret = WsAverbacao.AverbarDocumento(cUrlWebServiceWS, empresa_configuracao.chaveacessowebservicedocumentoeletronico,
                                                                                    tEntidadeSeguro.grupo, tEntidadeSeguro.empresa, tEntidadeSeguro.sequencia);
                                    // The response decides whether anything is logged and at which
                                    // level. A response with gravarlog false leaves no trace here.
                                    if (ret.gravarlog)
                                    {
                                        plog.GravarLog(ret.tipolog, ret.rotina, ret.mensagem, null, docEleLoteDoc.tipodocumento
                                                        , docEleLoteDoc.grupo
                                                        , docEleLoteDoc.empresa
                                                        , docEleLoteDoc.filialdocumento
                                                        , docEleLoteDoc.unidadedocumento
                                                        , docEleLoteDoc.diferenciadornumerodocumento
                                                        , docEleLoteDoc.seriedocumento
                                                        , (docEleLoteDoc.numerosequenciadocumento == null ? default(long?) : ((long)docEleLoteDoc.numerosequenciadocumento))
                                                        , docEleLoteDoc.cnpjcpfcodigoemissordocumento);

                                        // Only Warning and Error results also go to the
                                        // automatic-document log. For example, an Info result is
                                        // written only to the general log.
                                        if (ret.tipolog == enuTipoLog.Warning || ret.tipolog == enuTipoLog.Error)
                                        {
                                            plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.ErroJobWS
                                            , ret.rotina, ret.mensagem
                                            , docEleLote.usuario.Value
                                            , docEleLoteDoc.tipodocumento
                                            , docEleLoteDoc.grupo
                                            , docEleLoteDoc.empresa
                                            , docEleLoteDoc.filialdocumento
                                            , docEleLoteDoc.unidadedocumento
                                            , docEleLoteDoc.diferenciadornumerodocumento
                                            , docEleLoteDoc.seriedocumento
                                            , (docEleLoteDoc.numerosequenciadocumento == null ? default(long?) : ((long)docEleLoteDoc.numerosequenciadocumento))
                                            , null);
                                        }
                                    }
                                }
                                // Disposal happens only when execution gets this far. An exception
                                // thrown by the averbação call goes straight to the catch block.
                                averbacaoseguroBusiness.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The logged message carries only the endpoint URL. The exception itself is passed
                // separately to GravarLog, along with the Windows event log and event source
                // names.
                string cMensagemLog = string.Format(@"Url WebService: {0},", wsdratevio.Url);
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".processarRetornoEnvioLote", cMensagemLog
                                                , null, 158, docEleLote.grupo
                                                , docEleLote.empresa, docEleLote.filial, docEleLote.unidade, null
                                                , docEleLote.tipodocumento
                                                , docEleLote.numerolote, docEleLote.uf, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);

                // This call reads docEleLote.usuario.Value inside the catch block.
                plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.ErroJobWS
                                                , this.ToString() + ".processarRetornoEnvioLote", cMensagemLog
                                                , docEleLote.usuario.Value
                                                , 158
                                                , docEleLote.grupo
                                                , docEleLote.empresa
                                                , docEleLote.filial
                                                , docEleLote.unidade
                                                , docEleLote.tipodocumento
                                                , null
                                                , docEleLote.numerolote
                                                , docEleLote.uf, null);
                // Any exception, including one thrown partway through the document loop, counts
                // the whole lot attempt as failed.
                lErro = true;
            }
            finally
            {
                // The proxy is disposed on every exit path, including the early return and the
                // exception path.
                wsdratevio.Dispose();
            }
            // This is reached after the try/catch/finally on every path except the early return,
            // which has already registered the attempt.
            RegistraQtdDeTentativas(lErro, pTransacao, plog, docEleLote);
        }

        /// <summary>
        /// Looks up one document by its access key and records the retry attempt against the
        /// document instead of a lot. A null response, a situacao other than ERRO, or an ERRO with
        /// no mensagem element all count as success.
        /// </summary>
        private void SincronizarLoteDocumento(documentoeletronicolote_documento docEleLoteDoc, empresa_configuracao empresa_configuracao, Transacao pTransacao, LogIncluir plog)
        {
            // As in the lot method, the proxy exists before the try so the catch and finally
            // blocks can use it.
            DrateVioVirtual2 wsdratevio = new DrateVioVirtual2();
            wsdratevio.Url = cUrlWebService + "DrateVio/EDIWS/DrateVioVirtual2.asmx";
            wsdratevio.Timeout = 600000;//10 minuto
            bool lErro = false;
            try
            {
                // The document is identified only by the company's access key and its chaveacesso.
                XmlNode node = wsdratevio.ConsultarDocumentoEletronico(empresa_configuracao.chaveacessowebservicedocumentoeletronico
                                                     , docEleLoteDoc.chaveacesso);
                if (node != null)
                {
                    // The local-name() test matches the element whatever its namespace. Because
                    // the path starts with "//", it searches the whole owner document, not just
                    // below node, and takes the first match.
                    XmlNode nodeSituacao = node.SelectSingleNode("//*[local-name()='situacao']");
                    // The comparison is case-insensitive, and it uses the element's raw InnerXml,
                    // so surrounding whitespace would stop a match.
                    if (nodeSituacao != null && nodeSituacao.InnerXml.ToUpper() == "ERRO")
                    {
                        // The error is flagged only when a mensagem element is also present. A
                        // situacao of ERRO with no mensagem leaves lErro false.
                        XmlNode nodemsg = node.SelectSingleNode("//*[local-name()='mensagem']");
                        if (nodemsg != null)
                        {
                            string cAviso = string.Format("Retorno do EDIWS método \"ConsultarDocumentoEletronico\" paramêtros(xxx,{0}): ", docEleLoteDoc.chaveacesso) + Environment.NewLine + nodemsg.InnerXml;

                            // This is logged at Error level in the general log, with the
                            // document's key fields and the issuer's CNPJ/CPF/code.
                            plog.GravarLog(enuTipoLog.Error, this.ToString() + ".SincronizarLoteDocumento", cAviso
                                , null
                                , docEleLoteDoc.tipodocumento
                                , docEleLoteDoc.grupo
                                , docEleLoteDoc.empresa
                                , docEleLoteDoc.filialdocumento
                                , docEleLoteDoc.unidadedocumento
                                , docEleLoteDoc.diferenciadornumerodocumento
                                , docEleLoteDoc.seriedocumento
                                , (docEleLoteDoc.numerosequenciadocumento == null ? default(long?) : ((long)docEleLoteDoc.numerosequenciadocumento))
                                , docEleLoteDoc.cnpjcpfcodigoemissordocumento);
                            // The user argument here is the fixed value 1, since this method has
                            // no lot record to take a user from.
                            plog.GravarLogDocumentoAutomatico((int)enuLogDocumentoAutomatico.Erro, ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.ErroJobWS
                                                                , this.ToString() + ".SincronizarLoteDocumento", cAviso
                                                                , 1
                                                                , docEleLoteDoc.tipodocumento
                                                                , docEleLoteDoc.grupo
                                                                , docEleLoteDoc.empresa
                                                                , docEleLoteDoc.filialdocumento
                                                                , docEleLoteDoc.unidadedocumento
                                                                , docEleLoteDoc.diferenciadornumerodocumento
                                                                , docEleLoteDoc.seriedocumento
                                                                , (docEleLoteDoc.numerosequenciadocumento == null ? default(long?) : ((long)docEleLoteDoc.numerosequenciadocumento))
                                                                , null);
                            // Only this path sets the flag from the web-service response. Every
                            // other parsed outcome leaves it false.
                            lErro = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This mirrors the lot method's catch block, but the key fields come from the
                // document row: filialdocumento, unidadedocumento, numerolote and uf.
                string cMensagemLog = string.Format(@" Url WebService: {0},", wsdratevio.Url);
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".SincronizarLoteDocumento", cMensagemLog
                                                , null, 158, docEleLoteDoc.grupo
                                                , docEleLoteDoc.empresa, docEleLoteDoc.filialdocumento, docEleLoteDoc.unidadedocumento
                                                , null, docEleLoteDoc.tipodocumento
                                                , docEleLoteDoc.numerolote, docEleLoteDoc.uf, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
                // A communication or parsing exception counts as a failed attempt, just like a
                // reported ERRO.
                lErro = true;
            }
            finally
            {
                // This runs before the attempt is registered, so the proxy is already released
                // when RegistraQtdDeTentativas executes.
                wsdratevio.Dispose();
            }
            // The lot argument is null and the document is passed in the fifth position, so the
            // attempt count goes against this document row.
            RegistraQtdDeTentativas(lErro, pTransacao, plog, null, docEleLoteDoc);
        }
    }

}
