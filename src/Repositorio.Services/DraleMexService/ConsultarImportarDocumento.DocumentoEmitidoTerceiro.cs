/*
 * Imports electronic documents issued by third parties for configured branches, then runs a
 * cancellation pass over imported documents. The entry method reads the third-party configuration
 * and resolves each configured branch. It then selects that branch's electronic XML documents
 * recorded within a look-back window and sends each one, by type, to a database import function
 * for CTe or for type 12. Import results go to the general log, and errors also go to the
 * third-party integration log; a successful CTe import then requests insurance endorsement from a
 * web service. Every repository and database function is built from pTransacao.getContext(), and
 * the cutoff date computed at the start is reused by the cancellation pass.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.DAL.Funcoes;
using Repositorio.Entidades.Funcoes;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;


namespace Repositorio.Services.DraleMexService
{

    public partial class ConsultarImportarDocumento
    {
        #region Importar Documento_Eletronico_Emitido_Terceiro
        /// <summary>
        /// Entry point for the import. Errors on a single document are caught and logged inside the
        /// document loop, so one bad XML does not stop the others. Any other exception ends the
        /// whole run at the outer catch.
        /// </summary>
        public void ProcessarImportarDocumentoEletronicoEmitido(Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                #region Configuração XmlDocumentoEletronico
                // Look-back cutoff, counted from the current local time. With
                // DiaAnteriorGerarDocumento = 3 and a run at 10:00, only documents whose dtinc is
                // at or after 10:00 three days earlier are selected; the cancellation pass
                // receives the same cutoff.
                var config = new
                {
                    dtInclusaoFiltro = DateTime.Now.AddDays(-ParametroSistema.DiaAnteriorGerarDocumento),
                };
                #endregion

                #region Busca as configurações do Emitido Terceiro para importação
                // Every configuration row is loaded into memory, with no filter, before any
                // grouping is done.
                using (integracaoxmlemitidoterceiro_documentoRepositorio _docemitidoterceiro = new integracaoxmlemitidoterceiro_documentoRepositorio(pTransacao.getContext()))
                {
                    List<integracaoxmlemitidoterceiro_documento> _listadocemitidoterceiro = _docemitidoterceiro.GetAll().ToList();

                    // An empty configuration imports nothing, but execution still reaches the
                    // cancellation pass after this block.
                    if (_listadocemitidoterceiro.Count() > 0)
                    {
                        // Rows are grouped by document type, grupo, empresa and filial, so the
                        // branch lookup and the document query run once per key even when several
                        // rows share it. Only the key is used here; BuscarConfigImportacao
                        // supplies the row that applies to each document.
                        foreach (var config_documento in _listadocemitidoterceiro.GroupBy(x => new { x.tipodocumento, x.grupo, x.empresa, x.filial }).Select(y => new { TipoDocumento = y.Key.tipodocumento, Grupo = y.Key.grupo, Empresa = y.Key.empresa, Filial = y.Key.filial, y }))
                        {
                            #region Valida Filial
                            filial _filial = new filial();

                            using (filialRepositorio _rfilial = new filialRepositorio(pTransacao.getContext()))
                            {
                                // The branch is looked up by grupo, empresa and filial, and its
                                // cnpj is what links the emitted XML documents to this
                                // configuration below.
                                _filial = _rfilial.Find(config_documento.Grupo, config_documento.Empresa, config_documento.Filial);

                                // A missing branch is logged as an error and only this
                                // configuration key is skipped; the remaining keys are still
                                // processed.
                                if (_filial == null)
                                {
                                    string _erroMsg = "Processo Abortado! Filial não encontrada.";
                                    plog.GravarLog(enuTipoLog.Error, ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", _erroMsg, null, null, config_documento.Grupo, config_documento.Empresa, config_documento.Filial);
                                    continue;
                                }
                            }
                            #endregion

                            #region Verifica Documentos
                            using (xmldocumentoeletronicoRepositorio rxmldocumentoeletronico = new xmldocumentoeletronicoRepositorio(pTransacao.getContext()))
                            {
                                // Candidates must match the configured type and have this branch's
                                // cnpj as issuer. They must also be flagged with emissaoterceiro =
                                // 1 and geradodocumentoidee = 2, and have been included on or
                                // after the cutoff. ToList runs the query before the loop starts
                                // calling the database.
                                foreach (var doc in rxmldocumentoeletronico.Get(x => x.tipodocumento == config_documento.TipoDocumento &&
                                                                                    x.cnpjcpfcodigoemissor == _filial.cnpj &&
                                                                                    x.geradodocumentoidee == 2 &&
                                                                                    x.emissaoterceiro == 1 &&
                                                                                    x.dtinc >= config.dtInclusaoFiltro).ToList())
                                {
                                    try
                                    {
                                        // Resolves the configuration row to use for this document,
                                        // using the branch's own grupo, empresa and codigo. A null
                                        // result means the document is skipped without any further
                                        // logging here.
                                        integracaoxmlemitidoterceiro_documento _configDocumento = BuscarConfigImportacao(config_documento.TipoDocumento, _filial.grupo, _filial.empresa, _filial.codigo, doc, pTransacao, plog);

                                        if (_configDocumento == null)
                                        {
                                            continue;
                                        }

                                        // The grupo, empresa, filial, unidade, issuing user and id
                                        // passed to the import come from the resolved
                                        // configuration row, not from the document. The document
                                        // supplies only its access key.
                                        switch (doc.tipodocumento) // Interface tipodocumento
                                        {
                                            #region(6) Emissão Terceiro Conhecimento Frete Funcao
                                            case (int)enumTipoDocumento.CTe:  // Importa Gerar CTe Emissão Terceiro
                                                ImportaXmlConhecimento(pTransacao, plog, _configDocumento.grupo, _configDocumento.empresa, _configDocumento.filial, _configDocumento.unidade, _configDocumento.usuarioemissor, doc.chaveacesso, _configDocumento.id);
                                                break;
                                            #endregion

                                            #region(12) Emissão Terceiro Nota_Fiscal_Saida
                                            case 12: // Importa Gerar Nfs Emissão Terceiro
                                                ImportaXmlNotaFiscalSaida(pTransacao, plog, _configDocumento.grupo, _configDocumento.empresa, _configDocumento.filial, _configDocumento.unidade, _configDocumento.usuarioemissor, doc.chaveacesso, _configDocumento.id);
                                                break;
                                            #endregion

                                            // Types other than CTe and 12 are selected by the
                                            // query but nothing is imported for them.
                                            default:
                                                break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The exception is written to the general log, keyed by
                                        // the document's access key and sent to the configured
                                        // Windows event log and source.
                                        plog.GravarLog(enuTipoLog.Error, ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", null, null, null, null, null, null, null, null, null, null, null, null, doc.chaveacesso, null, ex, EventoWindowsLog, EventoWindowsFonte);

                                        // The error is also recorded in the third-party
                                        // integration log with pErro forced to true. The keys come
                                        // from the document itself and unidade is null, because
                                        // the failure may have happened before a configuration row
                                        // was resolved.
                                        switch (doc.tipodocumento)
                                        {
                                            #region(6) Emissão Terceiro Conhecimento Frete Funcao
                                            case (int)enumTipoDocumento.CTe:  // Importa Gerar CTe Emissão Terceiro
                                                GravarLogErroImportacaoEmissaoTerceiro(pTransacao, plog, true, (int)enumTipoDocumento.CTe, doc.grupo, doc.empresa, doc.filial, null, null, null, null, doc.chaveacesso, ex.Message);
                                                break;
                                            #endregion

                                            #region(12) Emissão Terceiro Nota_Fiscal_Saida
                                            case 12: // Importa Gerar Nfs Emissão Terceiro
                                                GravarLogErroImportacaoEmissaoTerceiro(pTransacao, plog, true, 12, doc.grupo, doc.empresa, doc.filial, null, null, null, null, doc.chaveacesso, ex.Message);
                                                break;
                                            #endregion

                                            default:
                                                break;
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                }
                #endregion

                // Cancela Documentos indevidos
                CancelaDocumentosImportados(pTransacao, plog, config.dtInclusaoFiltro);
            }
            catch (Exception ex)
            {
                // An exception that escapes to here, for example while loading configuration or
                // looking up a branch, also skips the cancellation pass at the end of the try
                // block.
                plog.GravarLog(enuTipoLog.Error, ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
            }
        }
        /// <summary>
        /// Runs the database import for a CTe and logs its outcome. When the import reports no
        /// error, it requests insurance endorsement for the generated document, whose keys come
        /// from the function's result.
        /// </summary>
        private void ImportaXmlConhecimento(Transacao pTransacao, LogIncluir plog, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pUsuarioemissor, string pChaveacesso, int pId)
        {
            using (fnc_conhecimento_importarxml_gerarcteFuncao _funcao = new fnc_conhecimento_importarxml_gerarcteFuncao(pTransacao.getContext()))
            {
                //Chamada Função
                var xResult = _funcao.Executar(pGrupo, pEmpresa, pFilial, pUnidade, pUsuarioemissor, pChaveacesso, pId);

                // The general log uses the keys returned by the function, which identify the
                // document that was generated.
                GravaLogImportacaoDocumento(pTransacao, xResult.erro, (int)enumTipoDocumento.CTe, plog, xResult.mensagem, xResult.grupo, xResult.empresa, xResult.filial, xResult.unidade, xResult.diferenciadornumero, xResult.serie, xResult.numero, pChaveacesso);
                // Uses the input keys rather than the returned ones, since on error the returned
                // keys may not be filled. The method writes nothing when xResult.erro is false.
                GravarLogErroImportacaoEmissaoTerceiro(pTransacao, plog, xResult.erro, (int)enumTipoDocumento.CTe, pGrupo, pEmpresa, pFilial, pUnidade, xResult.diferenciadornumero, xResult.serie, xResult.numero, pChaveacesso, xResult.mensagem);

                // When erro is false, every returned key must have a value: .Value on a null
                // nullable throws InvalidOperationException. That exception would reach the
                // per-document catch in the caller.
                if (!xResult.erro)
                {
                    AverbacaoDocumento(pTransacao, plog, (int)enumTipoDocumento.CTe, xResult.grupo.Value, xResult.empresa.Value, xResult.filial.Value, xResult.unidade.Value, xResult.diferenciadornumero.Value, xResult.serie.Value, xResult.numero.Value, pChaveacesso);
                }
            }
        }
        /// <summary>
        /// Writes a formatted error entry to the third-party integration log, and only when pErro
        /// is true.
        /// </summary>
        private void GravarLogErroImportacaoEmissaoTerceiro(Transacao pTransacao, LogIncluir plog, bool pErro, int pTipoDocumento, int pGrupo, int pEmpresa, int pFilial, int? pUnidade, int? pDiferenciadornumero, int? pSerie, int? pNumero, string pChaveacesso, string pMensagemErro)
        {
            using (tipodocumentoRepositorio _rtipodoc = new tipodocumentoRepositorio(pTransacao.getContext()))
            {
                // The description of the document type is read before pErro is checked, so the
                // type must exist even on the success path, where nothing is written.
                string _desctipodoc = _rtipodoc.Find(pTipoDocumento).descricao;

                using (fnc_integracaoxmlemitidoterceiro_log _funcao = new fnc_integracaoxmlemitidoterceiro_log(pTransacao.getContext()))
                {
                    // A successful import leaves this method here, after the description lookup
                    // and the function creation.
                    if (!pErro)
                        return;

                    // For example, a CTe whose key is K and whose function returned message M
                    // produces a message naming the type's description, K and M.
                    string _mensagem = string.Format("Ocorreu um erro ao gerar o documento {0}, Chave de Acesso: {1}, Erro: {2}.", _desctipodoc, pChaveacesso, pMensagemErro);

                    // Only grupo, empresa, filial, unidade, the access key and the message are
                    // sent to the log function.
                    _funcao.Executar(pGrupo, pEmpresa, pFilial, pUnidade, pChaveacesso, _mensagem);
                }
            }
        }
        /// <summary>
        /// Same flow as the CTe import, but it uses a different database function and code 12, and
        /// no endorsement follows.
        /// </summary>
        private void ImportaXmlNotaFiscalSaida(Transacao pTransacao, LogIncluir plog, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pUsuarioemissor, string pChaveacesso, int pId)
        {
            using (fnc_integracaoxmlemitidoterceiro _funcao = new fnc_integracaoxmlemitidoterceiro(pTransacao.getContext()))
            {
                //Chamada Função
                var xResult = _funcao.Executar(pGrupo, pEmpresa, pFilial, pUnidade, pUsuarioemissor, pChaveacesso, pId);

                // The code 12 passed here must match the case that dispatched the document,
                // because both logs record it as the document type.
                GravaLogImportacaoDocumento(pTransacao, xResult.erro, 12, plog, xResult.mensagem, xResult.grupo, xResult.empresa, xResult.filial, xResult.unidade, xResult.diferenciadornumero, xResult.serie, xResult.numero, pChaveacesso);
                GravarLogErroImportacaoEmissaoTerceiro(pTransacao, plog, xResult.erro, 12, pGrupo, pEmpresa, pFilial, pUnidade, xResult.diferenciadornumero, xResult.serie, xResult.numero, pChaveacesso, xResult.mensagem);
            }
        }
        /// <summary>
        /// Requests insurance endorsement for a document that was just generated, or logs a warning
        /// when no endorsement record exists for it.
        /// </summary>
        private void AverbacaoDocumento(Transacao pTransacao, LogIncluir plog, int pTipoDocumento, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadornumero, int pSerie, int pNumero, string pChaveAcesso)
        {
            #region Busca a Averbacao de Seguro Emitida
            using (averbacaoseguroRepositorio _averbacaoRepositorio = new averbacaoseguroRepositorio(pTransacao.getContext()))
            {
                // The endorsement record must match every document key and have evento = 1. When
                // several match, FirstOrDefault takes whichever the query returns first.
                averbacaoseguro _averbacao = _averbacaoRepositorio.Get(x => x.tipodocumento == pTipoDocumento &&
                                                                            x.grupo == pGrupo &&
                                                                            x.empresa == pEmpresa &&
                                                                            x.filialdocumento == pFilial &&
                                                                            x.unidadedocumento == pUnidade &&
                                                                            x.diferenciadornumerodocumento == pDiferenciadornumero &&
                                                                            x.seriedocumento == pSerie &&
                                                                            x.numerodocumento == pNumero &&
                                                                            x.evento == 1)
                                                         .FirstOrDefault();

                // Encontrou a averbação de Seguro
                if (_averbacao != null)
                {
                    //Buscar Chave Webservice
                    using (empresa_configuracaoRepositorio _empresRepo = new empresa_configuracaoRepositorio(pTransacao.getContext()))
                    {
                        // The company configuration, looked up by the endorsement's grupo and
                        // empresa, provides the access key for the web service.
                        var _empresa_configuracao = _empresRepo.Find(_averbacao.grupo, _averbacao.empresa);

                        //Metodo Webservice de Averbação
                        Averbacao.Averbacao _averbacaorotina = new Averbacao.Averbacao();
                        // The service address is ParametroSistema.EDIWS_RaizUrl followed by a
                        // fixed path. The endorsement is identified by its grupo, empresa and
                        // sequencia, and the service's result decides whether anything is logged
                        // and at which level.
                        Averbacao.Averbacao.retornoaverbardocumento _result = _averbacaorotina.AverbarDocumento(
                            ParametroSistema.EDIWS_RaizUrl + "DrateVio/EDIWS/Averbacao.asmx",
                            _empresa_configuracao.chaveacessowebservicedocumentoeletronico,
                            _averbacao.grupo,
                            _averbacao.empresa,
                            _averbacao.sequencia);

                        // Gravar Log
                        if (_result.gravarlog)
                            plog.GravarLog(_result.tipolog, _result.rotina, _result.mensagem, null, pTipoDocumento, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadornumero, pSerie, pNumero);
                    }
                }
                else
                {
                    // A missing endorsement does not fail the import; it is logged as a warning
                    // that carries the document keys and the access key.
                    string _msgErro = string.Format("Averbação de seguro não encontrada para o documento, Grupo: {0}, Empresa: {1}, Filial: {2}, Unidade: {3}, DiferenciadorNumero: {4}, Serie: {5}, Numero: {6}.", pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadornumero, pSerie, pNumero);
                    plog.GravarLog(enuTipoLog.Warning, ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", _msgErro, null, null, pGrupo, pEmpresa, pFilial, pUnidade, null, null, null, null, null, pChaveAcesso);
                }
            }
            #endregion
        }
        /// <summary>
        /// Runs once per run, after all imports, over a fixed list of type codes rather than the
        /// types found in the configuration.
        /// </summary>
        private void CancelaDocumentosImportados(Transacao pTransacao, LogIncluir plog, DateTime pDtInclusaoFiltro)
        {
            int[] _tipoDoc = { 6, 12, 142 };  // Conhecimento Frete, NFS, NFDTE

            // Every code receives the same inclusion cutoff that the import query used.
            foreach (int _item in _tipoDoc)
            {
                CancelarDocumentoImportado(pTransacao, plog, _item, pDtInclusaoFiltro);
            }
        }
        #endregion
    }
}
