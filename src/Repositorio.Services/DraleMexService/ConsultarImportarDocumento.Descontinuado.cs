/*
 * For each of the three inclusion types, this runs two passes over recent CT-e XML records: one
 * generates documents, the other cancels them. Generation matches a record to an active branch by
 * emitter CNPJ, gets an import configuration, calls a database function, and then tries to
 * register the insurance endorsement through the Averbacao web service. Cancellation finds the
 * matching conhecimento, runs a cancel procedure and may also endorse. All repositories and
 * functions share the context of pTransacao. A failing record is logged and skipped, so the
 * remaining records still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Repositorio.Entidades.Repositorios;
using Repositorio.DAL.Repositorios;
using Repositorio.DAL.Funcoes;
using Repositorio.DAL.Contexto;
using Repositorio.Services.Maintenance.Enums;

using Repositorio.Services.Maintenance;
using Repositorio.Util;
using Repositorio.Entidades;

namespace Repositorio.Services.DraleMexService
{
    public partial class ConsultarImportarDocumento
    {

        #region "Metodos"

        /// <summary>
        /// Gerar documentos de xmls emitidos por terceiro, conforme parametrização e configuração.
        /// </summary>
        /// <param name="pTransacao"></param>
        /// <param name="plog"></param>
        public void ProcessarImportarDocumentoEletronicoEmitido_Descontinuado(Repositorio.DAL.Contexto.Transacao pTransacao, LogIncluir plog)
        {
            // Each value gets both passes in turn, generation first and then cancellation, so a
            // record picked up by both in one run is generated before any cancel check.
            int[] tipoInclusaoArr = new int[] { 10, 11, 12 };

            try
            {
                // The cutoff is computed once, so every inclusion type and both passes use the
                // same window. For example, a parameter of 5 gives a cutoff five days before now,
                // at the same time of day; multiplying by -1 turns the positive day count into a
                // backward offset.
                DateTime dtAgora = System.DateTime.Now; DateTime dtInclusaoFiltro = dtAgora.AddDays(ParametroSistema.DiaAnteriorGerarDocumento * -1);

                foreach (int tipoInclusao in tipoInclusaoArr)
                {
                    // A new repository is created on the shared context for each inclusion type
                    // and disposed after the generation pass.
                    using (xmldocumentoeletronicoRepositorio repxmldocumentoeletronico = new xmldocumentoeletronicoRepositorio(pTransacao.getContext()))
                    {
                        //Buscar documentos a serem gerados
                        List<xmldocumentoeletronico> ListaXmlDocEletronicoGerarDoc = repxmldocumentoeletronico.Get(x => x.tipoinclusao == tipoInclusao && x.tipodocumento == (int)enumTipoDocumento.CTe && x.geradodocumentoidee == 2 && x.dtinc >= dtInclusaoFiltro).ToList();

                        // The query was materialized with ToList, so the repository calls inside
                        // this loop do not run while the result set is still being enumerated.
                        foreach (xmldocumentoeletronico xmlDoc in ListaXmlDocEletronicoGerarDoc)
                        {
                            // This try is per record: an exception is logged with the record's
                            // access key and the loop moves on to the next record.
                            try
                            {
                                filial filial_Xml = null;

                                using (filialRepositorio repFilial = new filialRepositorio(pTransacao.getContext()))
                                {
                                    // Only an active branch whose cnpj equals the XML emitter
                                    // qualifies, and the first match is taken if there are
                                    // several.
                                    filial_Xml = repFilial.Get(x => x.cnpj == xmlDoc.cnpjcpfcodigoemissor && x.ativoinativo == 1).FirstOrDefault();
                                    // The continue leaves the using block, so repFilial is
                                    // disposed before the next record. Records with no matching
                                    // branch are skipped without any log entry.
                                    if (filial_Xml == null) continue;
                                }

                                // A null configuration skips the record here without logging. The
                                // keys and user passed to the generation function come from this
                                // configuration, not from the branch.
                                integracaoxmlemitidoterceiro_documento configImportacao = this.BuscarConfigImportacao((int)enumTipoDocumento.CTe, filial_Xml.grupo, filial_Xml.empresa, filial_Xml.codigo, xmlDoc, pTransacao, plog);
                                if (configImportacao == null) continue;

                                //Chamar procedimento de importação do documento
                                using (fnc_conhecimento_importarxml_gerarcteFuncao fncGerarDoc = new fnc_conhecimento_importarxml_gerarcteFuncao(pTransacao.getContext()))
                                {
                                    // The function receives the configuration's grupo, empresa,
                                    // filial, unidade and issuing user, plus the XML access key
                                    // and the configuration id, and returns the generated
                                    // document's key fields.
                                    Entidades.Funcoes.fnc_conhecimento_importarxml_gerarcte retorno = fncGerarDoc.Executar(configImportacao.grupo, configImportacao.empresa, configImportacao.filial, configImportacao.unidade
                                        , configImportacao.usuarioemissor, xmlDoc.chaveacesso, configImportacao.id);
                                    // When erro is false, the returned numbering (grupo through
                                    // numero) identifies the new document for logging and for the
                                    // endorsement lookup.
                                    if (!retorno.erro)
                                    {
                                        string mensagem = string.Format("Gerado documento com sucesso, Grupo: {0}, Empresa: {1}, Filial: {2}, Unidade: {3}, DiferenciadorNumero: {4}, Serie: {5}, Numero: {6}.", retorno.grupo, retorno.empresa, retorno.filial, retorno.unidade, retorno.diferenciadornumero, retorno.serie, retorno.numero);
                                        // The success entry is logged at Debug level and carries
                                        // the full document key returned by the function.
                                        plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", mensagem, null, (int)enumTipoDocumento.CTe, retorno.grupo, retorno.empresa, retorno.filial, retorno.unidade, retorno.diferenciadornumero, retorno.serie, retorno.numero, null, null, xmlDoc.chaveacesso);

                                        using (averbacaoseguroRepositorio repAverbacaoSeguro = new averbacaoseguroRepositorio(pTransacao.getContext()))
                                        {
                                            // The endorsement must match every key field of the
                                            // generated document and have evento == 1. With no
                                            // such row, no web service call is made.
                                            averbacaoseguro averbacao = repAverbacaoSeguro.Get(x => x.tipodocumento == (int)enumTipoDocumento.CTe && x.grupo == retorno.grupo && x.empresa == retorno.empresa && x.filialdocumento == retorno.filial && x.unidadedocumento == retorno.unidade && x.diferenciadornumerodocumento == retorno.diferenciadornumero && x.seriedocumento == retorno.serie && x.numerodocumento == retorno.numero && x.evento == 1).FirstOrDefault();
                                            if (averbacao != null)
                                            {
                                                using (empresa_configuracaoRepositorio repEmpresaConfig = new empresa_configuracaoRepositorio(pTransacao.getContext()))
                                                {
                                                    // The company configuration supplies the access key
                                                    // used to authenticate to the endorsement web
                                                    // service.
                                                    empresa_configuracao empresaConfig = repEmpresaConfig.Find(averbacao.grupo, averbacao.empresa);

                                                    Averbacao.Averbacao averbacaoSeguro = new Averbacao.Averbacao();
                                                    // The service URL is plain string concatenation of
                                                    // the configured root and a fixed path, so the root
                                                    // value must already end with a separator.
                                                    Averbacao.Averbacao.retornoaverbardocumento retornoProc = averbacaoSeguro.AverbarDocumento(this.ParametroSistema.EDIWS_RaizUrl + "DrateVio/EDIWS/Averbacao.asmx", empresaConfig.chaveacessowebservicedocumentoeletronico, averbacao.grupo, averbacao.empresa, averbacao.sequencia);
                                                    // The endorsement result is written to the log only
                                                    // when the service sets gravarlog, using the level,
                                                    // routine and message it returns.
                                                    if (retornoProc.gravarlog)
                                                        plog.GravarLog(retornoProc.tipolog, retornoProc.rotina, retornoProc.mensagem, null, (int)enumTipoDocumento.CTe, retorno.grupo, retorno.empresa, retorno.filial, retorno.unidade, retorno.diferenciadornumero, retorno.serie, retorno.numero, null, null);
                                                }
                                            }
                                            else
                                            {
                                                // The mensagem variable is reused for the alert. The
                                                // document was still generated; only the endorsement
                                                // is missing.
                                                mensagem = string.Format("Averbação de seguro não encontrada para o documento, Grupo: {0}, Empresa: {1}, Filial: {2}, Unidade: {3}, DiferenciadorNumero: {4}, Serie: {5}, Numero: {6}.", retorno.grupo, retorno.empresa, retorno.filial, retorno.unidade, retorno.diferenciadornumero, retorno.serie, retorno.numero);
                                                // This alert is tied to the configuration's keys and
                                                // the access key rather than to the generated
                                                // document's numbering.
                                                plog.GravarLog(enuTipoLog.Alerta, this.ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", mensagem, null, null, configImportacao.grupo, configImportacao.empresa, configImportacao.filial, configImportacao.unidade, null, null, null, null, null, xmlDoc.chaveacesso);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The function reported a failure; its own message is
                                        // included so the cause shows in the log.
                                        string mensagem = string.Format("Ocorreu um erro ao gerar o documento, ChaveAcesso: {0}, Erro: {1}.", xmlDoc.chaveacesso, retorno.mensagem);
                                        // The failure is logged as an alert, not an error, and the
                                        // loop goes on to the next record.
                                        plog.GravarLog(enuTipoLog.Alerta, this.ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", mensagem, null, null, configImportacao.grupo, configImportacao.empresa, configImportacao.filial, configImportacao.unidade, null, null, null, null, null, xmlDoc.chaveacesso);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // Exceptions are logged with the access key and are also passed on
                                // to the Windows event log settings.
                                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", null, null, null, null, null, null, null, null, null, null, null, null, xmlDoc.chaveacesso, null, ex, EventoWindowsLog, EventoWindowsFonte);
                            }
                        }
                    }


                    //Cancelar documento
                    using (xmldocumentoeletronicoRepositorio repxmldocumentoeletronico = new xmldocumentoeletronicoRepositorio(pTransacao.getContext()))
                    {
                        //Buscar documentos a serem cancelados
                        List<xmldocumentoeletronico> ListaXmlDocEletronicoCancelarDoc = repxmldocumentoeletronico.Get(x => x.tipoinclusao == tipoInclusao && x.tipodocumento == (int)enumTipoDocumento.CTe && x.cancelardocumentoidee == 1 && x.dtalt >= dtInclusaoFiltro).ToList();

                        // The cancellation list uses the same cutoff but compares it with dtalt
                        // rather than dtinc, and selects records with cancelardocumentoidee == 1.
                        foreach (xmldocumentoeletronico xmlDoc in ListaXmlDocEletronicoCancelarDoc)
                        {
                            try
                            {
                                // The branch lookup is the same as in generation: cancellation
                                // acts only on documents of an active branch matched by emitter
                                // CNPJ.
                                filial filial_Xml = null;

                                using (filialRepositorio repFilial = new filialRepositorio(pTransacao.getContext()))
                                {
                                    filial_Xml = repFilial.Get(x => x.cnpj == xmlDoc.cnpjcpfcodigoemissor && x.ativoinativo == 1).FirstOrDefault();
                                    if (filial_Xml == null) continue;
                                }

                                using (conhecimentoRepositorio repConhec = new conhecimentoRepositorio(pTransacao.getContext()))
                                {
                                    // Only a conhecimento with tipoinclusao 3, in the branch's
                                    // grupo, empresa and filial and with the same CT-e access key,
                                    // is cancelled. If none is found, nothing happens and nothing
                                    // is logged.
                                    conhecimento conhecimento = repConhec.Get(x => x.grupo == filial_Xml.grupo && x.empresa == filial_Xml.empresa && x.filial == filial_Xml.codigo && x.chaveacessocte == xmlDoc.chaveacesso && x.tipoinclusao == 3).FirstOrDefault();

                                    if (conhecimento != null)
                                    {
                                        using (fnc_cancelar_documento_importadoxmlFuncao fnccancelardocumentoemitido = new fnc_cancelar_documento_importadoxmlFuncao(pTransacao.getContext()))
                                        {
                                            // The arguments are positional strings spliced in as
                                            // literals. Absent values are the text NULL, and text
                                            // and date values are wrapped in single quotes. Single
                                            // quotes are removed from the reason so it cannot
                                            // close its quoting, and the cancel date is formatted
                                            // as yyyy-MM-dd HH:mm:ss. A null reason throws at
                                            // Replace, and the per-record catch logs it.
                                            Entidades.Funcoes.fnc_cancelar_documento_importadoxml retorno = fnccancelardocumentoemitido.ExecuteProc("fnc_cancelar_documento_importadoxml",
                                                new string[] { "6", conhecimento.grupo.ToString(), conhecimento.empresa.ToString(), conhecimento.filial.ToString(), conhecimento.unidade.ToString(), "NULL", conhecimento.diferenciadornumero.ToString(), conhecimento.serie.ToString(), conhecimento.numero.ToString(), "NULL", conhecimento.usuarioemissor.ToString(), "'" + xmlDoc.motivocancelamento.Replace("'", "") + "'", "'" + Convert.ToDateTime(xmlDoc.dtcancelamento).ToString("yyyy-MM-dd HH:mm:ss") + "'", xmlDoc.numeroprotocolocancelamento.ToString() }).FirstOrDefault();

                                            // A failed cancellation is logged at Error level,
                                            // unlike failed generation, which is logged as an
                                            // alert.
                                            if (retorno.erro)
                                            {
                                                string mensagem = string.Format("Ocorreu um erro ao cancelar o documento, ChaveAcesso: {0}, Erro: {1}.", xmlDoc.chaveacesso, retorno.mensagem);
                                                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", mensagem, null, (int)enumTipoDocumento.CTe, conhecimento.grupo, conhecimento.empresa, conhecimento.filial, conhecimento.unidade, conhecimento.diferenciadornumero, conhecimento.serie, conhecimento.numero, null, null, xmlDoc.chaveacesso);
                                            }
                                            else
                                            {
                                                // The success message uses the conhecimento's stored
                                                // key, since the procedure result is used here only
                                                // for the error flag and the endorsement fields.
                                                string mensagem = string.Format("Cancelado documento com sucesso, Grupo: {0}, Empresa: {1}, Filial: {2}, Unidade: {3}, DiferenciadorNumero: {4}, Serie: {5}, Numero: {6}.", conhecimento.grupo, conhecimento.empresa, conhecimento.filial, conhecimento.unidade, conhecimento.diferenciadornumero, conhecimento.serie, conhecimento.numero);
                                                plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", mensagem, null, (int)enumTipoDocumento.CTe, conhecimento.grupo, conhecimento.empresa, conhecimento.filial, conhecimento.unidade, conhecimento.diferenciadornumero, conhecimento.serie, conhecimento.numero, null, null, xmlDoc.chaveacesso);

                                                // Averbar seguro
                                                if (retorno.averbar)
                                                {
                                                    // The endorsement key comes from the procedure's
                                                    // nullable fields. If averbar is set but one of them
                                                    // is null, .Value throws and the per-record catch
                                                    // logs it.
                                                    using (empresa_configuracaoRepositorio repEmpresaConfig = new empresa_configuracaoRepositorio(pTransacao.getContext()))
                                                    {
                                                        empresa_configuracao empresaConfig = repEmpresaConfig.Find(conhecimento.grupo, conhecimento.empresa);

                                                        Averbacao.Averbacao averbacaoSeguro = new Averbacao.Averbacao();
                                                        // The URL and access key are built the same way as
                                                        // in generation, but the group, company and sequence
                                                        // are taken from the cancel result.
                                                        Averbacao.Averbacao.retornoaverbardocumento retornoProc = averbacaoSeguro.AverbarDocumento(this.ParametroSistema.EDIWS_RaizUrl + "DrateVio/EDIWS/Averbacao.asmx", empresaConfig.chaveacessowebservicedocumentoeletronico, retorno.grupoaverbacao.Value, retorno.empresaaverbacao.Value, retorno.sequenciaaverbacao.Value);
                                                        if (retornoProc.gravarlog)
                                                            plog.GravarLog(retornoProc.tipolog, retornoProc.rotina, retornoProc.mensagem, null, null, conhecimento.grupo, conhecimento.empresa, conhecimento.filial, conhecimento.unidade, null, null, null, null, null, xmlDoc.chaveacesso);
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // As in generation, a failure in one cancellation is logged with
                                // its access key and does not stop the others.
                                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", null, null, null, null, null, null, null, null, null, null, null, null, xmlDoc.chaveacesso, null, ex, EventoWindowsLog, EventoWindowsFonte);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer catch handles failures outside the per-record blocks, such as the
                // list queries or the cutoff parameter; the remaining inclusion types are then
                // skipped for this run.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
            }
            // The method reports nothing to its caller; all outcomes are visible only through
            // plog.
            return;
        }

        #endregion


    }
}
