/*
 * Cancels records through the SOAP services under cUrlWebService and checks whether earlier
 * manifests for the same vehicle and route are still open before an MDF-e lot goes out. The two
 * cancel methods share one shape. The result starts as an error, and an empty access key in the
 * company configuration stops the method before any call. The service answer decides whether the
 * error flag is cleared, every path logs through plog, and the proxy is disposed in finally.
 * EncerrarMDFeAnteriorEmAberto reads a unit parameter first, then walks the lot's manifests and
 * logs each open predecessor. The two BuscaTempoPadrao overloads turn an integer into a TimeSpan.
 */
using DrateVio.Tools.Helpers;
using System;
using System.Linq;
using System.Data;
using System.Diagnostics;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Util;
using Repositorio.Services.WS.PEF;
using Repositorio.DAL.Funcoes;
using System.Xml.Serialization;
using System.Linq.Expressions;

namespace Repositorio.Services.ProcessamentoDocumentoEletronico
{
    /// <summary>
    /// Esta classe exectua diversas funções ligadas ao e-doc
    /// </summary>
    public partial class ProcessamentoDocumentoEletronico
    {
        #region MÉTODOS PRIVADOS

        /// <summary>
        /// Calls PEF.CancelarContratoFrete and returns erro false only when the answer's
        /// SituacaoEnvio is not Item2. On Item2 the message is translated through
        /// fnc_pef_mensagemauxiliarFuncao, and on an empty access key the call is skipped; both
        /// cases log a warning. Exceptions from the call are caught and returned as the message,
        /// with erro left true.
        /// </summary>
        private RetornoProcedimento processarCancelamentoPEF(empresa_configuracao empresa_configuracao, int pGrupo, int pEmpresa, long pSequenciaPEF, int pAdministradoraPEF, string pJustificativa, Transacao pTransacao, LogIncluir plog)
        {
            RetornoProcedimento retorno = new RetornoProcedimento();
            string pensagem = "";
            // Starts as an error so that only the success branch has to clear it; the empty-key
            // and exception paths return erro true without touching it.
            retorno.erro = true;
            var webPef = new Repositorio.Services.WS.PEF.PEF();
            webPef.Url = cUrlWebService + @"DrateVio/EDIWS/PEF.asmx";
            // The proxy timeout is in milliseconds, so 600000 gives the remote cancel up to ten
            // minutes.
            webPef.Timeout = 600000;
            try
            {
                // A null or empty key skips the remote call entirely; the result is a warning with
                // erro still true.
                if (!string.IsNullOrEmpty(empresa_configuracao.chaveacessowebservicedocumentoeletronico))
                {
                    var pef = webPef.CancelarContratoFrete(pGrupo, pEmpresa, pSequenciaPEF, pJustificativa);
                    // Item2 is the only status handled as a refusal; any other SituacaoEnvio value
                    // is treated as a completed cancel.
                    if (pef.SituacaoEnvio == SituacaoEnvio.Item2)
                    {
                        // Replaces the raw service text with the text that the database function
                        // returns for this administrator and message code, passing the full
                        // service message along.
                        pensagem = new fnc_pef_mensagemauxiliarFuncao(pTransacao.getContext()).Executar(pAdministradoraPEF, pef.CodigoMensagemAdministradora.ToString(), pef.MensagemCompleta);
                        // The prefix records the call arguments, e.g. group 1, company 2, sequence
                        // 345 gives "paramêtros(1,2,345,<justificativa>)" followed by a new line
                        // and the message.
                        pensagem = String.Format("Retorno do EDIWS método \"PEF.CancelarContratoFrete\" paramêtros({0},{1},{2},{3}): ", pGrupo, pEmpresa, pSequenciaPEF, pJustificativa) + Environment.NewLine + pensagem;
                        retorno.mensagem = pensagem;
                        // Every log entry in this method uses code 133 and carries group, company
                        // and the PEF sequence, so all outcomes for one contract can be found
                        // together.
                        plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".processarCancelamentoPEF", pensagem, null, 133, pGrupo, pEmpresa, null, null, null, null, pSequenciaPEF);
                    }
                    else
                    {
                        pensagem = String.Format("Retorno do EDIWS método \"PEF.CancelarContratoFrete\" paramêtros({0},{1},{2},{3}): ", pGrupo, pEmpresa, pSequenciaPEF, pJustificativa) + Environment.NewLine + pef.MensagemCompleta;
                        retorno.mensagem = pensagem;
                        retorno.erro = false;
                        // The success path logs at Debug level, while the refusal and missing-key
                        // paths log at Warning level.
                        plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".processarCancelamentoPEF", pensagem, null, 133, pGrupo, pEmpresa, null, null, null, null, pSequenciaPEF);
                    }
                }
                else
                {
                    pensagem = String.Format("Campo \"empresa_configuracao.chaveacessowebservicedocumentoeletronico\" não está preenchido grupo: {0}, empresa: {1}.", pGrupo, pEmpresa);
                    retorno.mensagem = pensagem;

                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".processarCancelamentoPEF", pensagem, null, 133, pGrupo, pEmpresa, null, null, null, null, pSequenciaPEF);
                }
            }
            catch (Exception ex)
            {
                // Null parts of the exception become empty strings so the same text can go to both
                // the Windows event log and plog.
                string message = ex.Message == null ? "" : ex.Message;
                string innerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string stackTrace = ex.StackTrace == null ? "" : ex.StackTrace;
                string urlWebService = webPef.Url;
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2};\r\n Url WebService: {3}", message, innerException, stackTrace, urlWebService), EventLogEntryType.Error);
                pensagem = String.Format("Message: {0}," + Environment.NewLine + " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}" + Environment.NewLine + " Url WebService: {3}.", message, innerException, stackTrace, urlWebService);
                retorno.mensagem = pensagem;

                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".processarCancelamentoPEF", pensagem, null, 133, pGrupo, pEmpresa, null, null, null, null, pSequenciaPEF);
            }
            finally
            {
                // Runs on every path, including after an exception, so the proxy is always
                // released.
                webPef.Dispose();
            }
            return retorno;
        }

        /// <summary>
        /// Success is not taken from the service answer: after the call, the record with this
        /// sequence is re-read through the transaction's context. erro is cleared only if its
        /// dtcancelamento is set, and retornoWS.Mensagem is reported either way. A missing record,
        /// an empty access key or an exception leaves erro true.
        /// </summary>
        private RetornoProcedimento processarCancelamentoGerenciamentoRisco(empresa_configuracao pEmpresa_configuracao, long pSequenciaGR, string pJustificativa, Transacao pTransacao, LogIncluir plog)
        {
            RetornoProcedimento retorno = new RetornoProcedimento();
            String mensagem = "";
            retorno.erro = true;
            // The proxy is created before the try so that the catch can report its Url and finally
            // can dispose it.
            var webGR = new global::Services.WS.PelvivioRisk.PelvivioRisk();
            webGR.Url = cUrlWebService + @"DrateVio/EDIWS/PelvivioRisk.asmx";
            webGR.Timeout = 600000;
            try
            {
                if (!string.IsNullOrEmpty(pEmpresa_configuracao.chaveacessowebservicedocumentoeletronico))
                {
                    var retornoWS = webGR.CancelarGerenciamentoRisco(pSequenciaGR, pJustificativa);
                    using (var gerenciamentoRiscoRepositorio = new gerenciamentoriscoRepositorio(pTransacao.getContext()))
                    {
                        // If several rows share the sequence, only the first one materialised is
                        // checked.
                        var gerenciamentoRisco = gerenciamentoRiscoRepositorio.Get(x => x.sequencia == pSequenciaGR).ToList().FirstOrDefault();
                        if (gerenciamentoRisco != null)
                        {
                            if (gerenciamentoRisco.dtcancelamento != null)
                            {
                                mensagem = String.Format("Retorno do EDIWS método \"PelvivioRisk.CancelarGerenciamentoRisco\" paramêtros({0},{1}): ", pSequenciaGR, pJustificativa) + Environment.NewLine + retornoWS.Mensagem;
                                retorno.mensagem = mensagem;
                                retorno.erro = false;
                                // Logs with code 159 and the origin group, company, branch and
                                // unit taken from the record; when no record exists these fields
                                // go as null.
                                plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".processarCancelamentoGerenciamentoRisco", mensagem, null, 159, gerenciamentoRisco.grupodocumentoorigem, gerenciamentoRisco.empresadocumentoorigem, gerenciamentoRisco.filialdocumentoorigem, gerenciamentoRisco.unidadedocumentoorigem, null, null, pSequenciaGR);
                            }
                            else
                            {
                                mensagem = String.Format("Retorno do EDIWS método \"PelvivioRisk.CancelarGerenciamentoRisco\" paramêtros({0},{1}): ", pSequenciaGR, pJustificativa) + Environment.NewLine + retornoWS.Mensagem;
                                retorno.mensagem = mensagem;

                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".processarCancelamentoGerenciamentoRisco", mensagem, null, 159, gerenciamentoRisco.grupodocumentoorigem, gerenciamentoRisco.empresadocumentoorigem, gerenciamentoRisco.filialdocumentoorigem, gerenciamentoRisco.unidadedocumentoorigem, null, null, pSequenciaGR);
                            }
                        }
                        else
                        {
                            mensagem = "Gerenciamento de risco não encontrado.";
                            retorno.mensagem = mensagem;

                            plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".processarCancelamentoGerenciamentoRisco", mensagem, null, 159, null, null, null, null, null, null, pSequenciaGR);
                        }
                    }
                }
                else
                {
                    // This method has no group or company parameters, so the message takes them
                    // from the configuration row.
                    mensagem = String.Format("Campo \"empresa_configuracao.chaveacessowebservicedocumentoeletronico\" não está preenchido grupo: {0}, empresa: {1}.", pEmpresa_configuracao.grupo, pEmpresa_configuracao.empresa);
                    retorno.mensagem = mensagem;

                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".processarCancelamentoGerenciamentoRisco", mensagem, null, 159, null, null, null, null, null, null, pSequenciaGR);
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message == null ? "" : ex.Message;
                string innerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string stackTrace = ex.StackTrace == null ? "" : ex.StackTrace;
                string urlWebService = webGR.Url;
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2};\r\n Url WebService: {3}", message, innerException, stackTrace, urlWebService), EventLogEntryType.Error);
                mensagem = String.Format("Message: {0}," + Environment.NewLine + " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}" + Environment.NewLine + " Url WebService: {3}.", message, innerException, stackTrace, urlWebService);
                retorno.mensagem = mensagem;

                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".processarCancelamentoGerenciamentoRisco", mensagem, null, 159, null, null, null, null, null, null, pSequenciaGR);
            }
            finally
            {
                webGR.Dispose();
            }
            return retorno;
        }

        /// <summary>
        /// Returns true when no open earlier manifest needs attention, and false when at least one
        /// was found and logged or when an exception occurred. The check runs only when the unit's
        /// MDF-e parameter encerrarsetiveranterioremaberto is 1, and only for lot manifests whose
        /// tipodocumentoorigem is 23 or 71.
        /// </summary>
        private bool EncerrarMDFeAnteriorEmAberto(documentoeletronicolote docEleLote, Transacao pTransacao, LogIncluir plog)
        {
            // Created outside a using block because the same repository serves both queries and
            // the updates; finally disposes it.
            manifestoeletronicoRepositorio RepositorioManifesto = new manifestoeletronicoRepositorio(pTransacao.getContext());
            bool temEncerrarAnterior = false;
            bool parametroUnidade = false;
            bool localEncontrado = false;
            string pensagem = "";
            try
            {
                using (var RepositorioUnidadeParametro = new unidade_parametroRepositorio(pTransacao.getContext()))
                {
                    // Looked up by group, company, branch, unit and the MDF-e document type; with
                    // no row, parametroUnidade stays false and no manifest is checked.
                    var unidade_parametro = RepositorioUnidadeParametro.Find(docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, (int)enumTipoDocumento.MDFe);
                    if (unidade_parametro != null)
                    {
                        parametroUnidade = (unidade_parametro.encerrarsetiveranterioremaberto == 1);
                    }
                }
                // Selects the lot's manifests by matching numerolotemdfe to the lot number within
                // the same group, company, branch and unit.
                var listamanifestoTransmitir = RepositorioManifesto.Get(x => x.grupo == docEleLote.grupo && x.empresa == docEleLote.empresa && x.filial == docEleLote.filial && x.unidade == docEleLote.unidade && x.numerolotemdfe == docEleLote.numerolote && x.tipodocumento == (int)enumTipoDocumento.MDFe).ToList();
                foreach (var mdfeTransmitir in listamanifestoTransmitir)
                {
                    if (mdfeTransmitir.tipodocumentoorigem == 23 || mdfeTransmitir.tipodocumentoorigem == 71)
                    {
                        // Recomputed per manifest, so a lot mixing origin types checks only the
                        // manifests with the listed origins.
                        temEncerrarAnterior = parametroUnidade;
                    }
                    else
                    {
                        temEncerrarAnterior = false;
                    }
                    if (temEncerrarAnterior)
                    {
                        // Candidates share group, company, branch, vehicle, emitter type, and
                        // loading and unloading country and UF, with situacaomdfe 3 and no
                        // cancellation date; the oldest by dtinc come first.
                        var listaEncerrar = RepositorioManifesto.Get(x => x.grupo == mdfeTransmitir.grupo && x.empresa == mdfeTransmitir.empresa && x.filial == mdfeTransmitir.filial && x.veiculo == mdfeTransmitir.veiculo && x.tipoemitentemdfe == mdfeTransmitir.tipoemitentemdfe && x.paiscarregamento == mdfeTransmitir.paiscarregamento && x.ufcarregamento == mdfeTransmitir.ufcarregamento && x.paisdescarregamento == mdfeTransmitir.paisdescarregamento && x.ufdescarregamento == mdfeTransmitir.ufdescarregamento && x.situacaomdfe == 3 && x.dtcancelamento == null).OrderBy(x => x.dtinc).ToList();
                        foreach (var manifestoeletronico in listaEncerrar)
                        {
                            if (!string.IsNullOrEmpty(pensagem))
                            {
                                pensagem += Environment.NewLine;
                            }

                            // A value of 4 is switched to 1 and saved at once with SaveAll, so the
                            // change persists even though the method will return false for this
                            // lot.
                            if (manifestoeletronico.encerrarautomaticamente == 4)
                            {
                                manifestoeletronico.encerrarautomaticamente = 1;
                                RepositorioManifesto.Atualizar(manifestoeletronico, new string[] { "encerrarautomaticamente" });
                                RepositorioManifesto.SaveAll();
                                pensagem += String.Format("Manifesto eletrônico {0} chave de acesso {1} não foi encerrado, documento encaminhado para ser efetuado o encerramento automático.", manifestoeletronico.numero, manifestoeletronico.chaveacessomdfe);
                            }
                            else if (manifestoeletronico.encerrarautomaticamente == 3)
                            {
                                pensagem += String.Format("Manifesto eletrônico {0} chave de acesso {1} não foi encerrado, ocorreu um erro ao transmitir o encerramento do documento.", manifestoeletronico.numero, manifestoeletronico.chaveacessomdfe);
                            }
                            else if (manifestoeletronico.encerrarautomaticamente == 1)
                            {
                                pensagem += String.Format("Manifesto eletrônico {0} chave de acesso {1} não foi encerrado, aguardando encerramento do documento.", manifestoeletronico.numero, manifestoeletronico.chaveacessomdfe);
                            }

                            // Each blocking manifest is logged on its own, to the general log and
                            // to the automatic-emission log, both with code 158. The buffer is
                            // then cleared for the next manifest.
                            if (!string.IsNullOrEmpty(pensagem))
                            {
                                string pv_mensagemlog = String.Format("Existe MDF-e não encerrado com mesmo veículo, UF carregamento e UF descarregamento:{0}{1}", Environment.NewLine, pensagem);
                                plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".EncerrarMDFeAnteriorEmAberto", pv_mensagemlog, null, 158, docEleLote.grupo, docEleLote.empresa, null, null, docEleLote.tipodocumento, null, docEleLote.numerolote, docEleLote.uf);

                                // docEleLote.usuario must hold a value here, since .Value is read
                                // for the automatic-emission log.
                                plog.GravarLogDocumentoAutomatico((int)enuTipoLog.Warning, ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.LoteDocumentoEletronico, this.ToString() + ".EncerrarMDFeAnteriorEmAberto", pv_mensagemlog, docEleLote.usuario.Value, 158, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, docEleLote.tipodocumento, null, docEleLote.numerolote, docEleLote.uf);
                                localEncontrado = true;
                                pensagem = "";
                            }

                        }
                    }

                }

                // One blocking manifest anywhere in the lot is enough to return false.
                if (localEncontrado)
                {
                    return false;
                }
                return true;


            }
            catch (Exception ex)
            {
                // An exception is logged to both logs and also yields false, so the caller cannot
                // tell it apart from a blocking manifest by the return value alone.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".EncerrarMDFeAnteriorEmAberto", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
                plog.GravarLogDocumentoAutomatico((int)enuTipoLog.Error, ParametroSistema.CodigoServico, 0, enuRotinaEmissaoAutomatica.LoteDocumentoEletronico, this.ToString() + ".EncerrarMDFeAnteriorEmAberto", ex, docEleLote.usuario.Value, 158, docEleLote.grupo, docEleLote.empresa, docEleLote.filial, docEleLote.unidade, docEleLote.tipodocumento, null, docEleLote.numerolote, docEleLote.uf);
                return false;
            }
            finally
            {
                // Disposes the manifest repository on every exit, including the early returns
                // inside try.
                RepositorioManifesto.Dispose();
            }
        }


        /// <summary>
        ///  Buscar tempo padrão baseado no valor do TempoMinuto transformado em minutos
        ///  Segundos não será utilizado.
        /// </summary>
        /// <param name="TempoMinuto">Tempo em minutos</param>
        private TimeSpan BuscaTempoPadrao(int TempoMinuto)
        {
            // The default TimeSpan is zero, and that value is returned if construction throws.
            // Minutes are passed as-is, e.g. 90 gives 01:30:00, and a negative value gives a
            // negative span.
            TimeSpan vTempo = new TimeSpan();
            try
            {
                vTempo = new TimeSpan(0, TempoMinuto, 0);
            }
            catch (Exception ex)
            {
                string message = ex.Message == null ? "" : ex.Message;
                string innerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string stackTrace = ex.StackTrace == null ? "" : ex.StackTrace;

                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", message, innerException, stackTrace), EventLogEntryType.Error);
            }
            return vTempo;
        }

        /// <summary>
        /// Reads the integer as minutes when pTipoIntervalo is 1 and as seconds for any other
        /// value. For example, 30 gives 00:30:00 with type 1 and 00:00:30 with type 2.
        /// </summary>
        private TimeSpan BuscaTempoPadrao(int pTempoMinuto, int pTipoIntervalo)
        {
            // Stays zero if the selected constructor throws; the error goes only to the Windows
            // event log, not to plog.
            TimeSpan vTempo = new TimeSpan();
            try
            {//Minuto
                if (pTipoIntervalo == 1)
                {
                    vTempo = new TimeSpan(0, pTempoMinuto, 0);
                }
                else //Segundo
                {
                    vTempo = new TimeSpan(0, 0, pTempoMinuto);
                }

            }
            catch (Exception ex)
            {
                string message = ex.Message == null ? "" : ex.Message;
                string innerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string stackTrace = ex.StackTrace == null ? "" : ex.StackTrace;

                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", message, innerException, stackTrace), EventLogEntryType.Error);
            }
            return vTempo;
        }
        #endregion
    }
}
