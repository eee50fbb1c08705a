/*
 * Runs the integration work of the import service. It downloads CT-e through SOAP web services,
 * behind a session that is stored per integration row. It also runs the VBLOG exchange of CT-e and
 * NF-e, resolves import configuration by series, cancels documents generated from XMLs that were
 * later cancelled, and logs integrations that have no definition. Each thread opens one Transacao
 * and one LogIncluir and passes both down, so the repositories, the database function and the log
 * calls shown here share that context. Downloaded XML goes through IncluirXmlDocumentoEletronico,
 * tagged with one of the two tipoinclusao constants. The xmlintegracaovblog rows act as work
 * queues: their flags start at 1 and are set to 2 when the NF-e are downloaded or the CT-e is
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Funcoes;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.DraleMexService.VBLOG;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Services.WS.Unidocs.AutenticacaoWS;
using Repositorio.Services.WS.Unidocs.ConsultaDownloadCTe;
using Repositorio.Util;

namespace Repositorio.Services.DraleMexService
{
    public partial class ConsultarImportarDocumento
    {
        /// <summary>xmldocumentoeletronico.tipoinclusao dos XMLs baixados da Unidocs (ZALVETRA) e da VBLOG.</summary>
        private const int TipoInclusaoUnidocs = 10;
        /// <summary>
        /// Passed as the tipoinclusao both for CT-e downloaded by NSU and for NF-e downloaded per
        /// CT-e, so both kinds of XML carry the same inclusion marker.
        /// </summary>
        private const int TipoInclusaoVBLOG = 13;

        // MULTICTE: não há parâmetro, tabela, endereço nem formato de que se faça a integração, por isso a thread
        // que ExecutarProcedimento inicia a cada execução registra que ela não está definida.
        private void ThreadMULTICTE(int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            RegistrarIntegracaoNaoDefinida("ThreadMULTICTE", "MULTICTE");
        }

        /// <summary>
        /// The arguments are not read; the four VBLOG steps work from ParametroSistema settings and
        /// from the filial found by CNPJ, not from the thread's grupo, empresa, filial or unidade.
        /// </summary>
        private void ThreadIntegracaoVBLOG(int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            try
            {
                // A single transaction and logger cover all four steps, so the rows each step
                // writes go to the same context the later steps read from.
                using (Transacao transacao = new Transacao())
                {
                    LogIncluir plog = new LogIncluir(enuCodigoServico.IDEEService, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                    // Hooks the logger into the transaction, so log writes can go through the same
                    // context the steps use.
                    transacao.SetProcedureLog(plog.GravaLog);

                    // Each step catches and logs its own exceptions, so a failure in the CT-e
                    // download does not stop the cancellation, NF-e or upload steps that follow.
                    ProcessarIntegracaoVBLOG_DownloadCTe(transacao, plog);
                    ProcessarIntegracaoVBLOG_CTeCancelado(transacao, plog);
                    ProcessarIntegracaoVBLOG_DownloadNFe(transacao, plog);
                    ProcessarIntegracaoVBLOG_UploadCTe(transacao, plog);
                }
            }
            catch (Exception ex)
            {
                // Reached only when building the transaction or logger fails, or an error escapes
                // a step; the Windows event log is used because the database log may be the part
                // that failed.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        // Senior (medicina e segurança do trabalho) e CYVELOR: só o parâmetro que as habilita está definido;
        // habilitadas, registram o erro de integração não definida.
        private void ThreadIntegracaoMedSegSenior(int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            RegistrarIntegracaoNaoDefinida("ThreadIntegracaoMedSegSenior", "Medicina e Segurança Senior");
        }

        private void ThreadIntegracaoCYVELOR()
        {
            RegistrarIntegracaoNaoDefinida("ThreadIntegracaoCYVELOR", "CYVELOR");
        }

        /// <summary>
        /// Shared body of the stub threads: it opens a short-lived transaction only to write one
        /// Error entry, wrapping the message in a NotImplementedException so the log records an
        /// exception type, with the routine name prefixed by this.ToString().
        /// </summary>
        private void RegistrarIntegracaoNaoDefinida(string pRotina, string pIntegracao)
        {
            try
            {
                using (Transacao transacao = new Transacao())
                {
                    LogIncluir plog = new LogIncluir(enuCodigoServico.IDEEService, EventoWindowsLog, EventoWindowsFonte, transacao.getContext());
                    string sErro = string.Format("Integração {0} não está definida: não há endereço, tabela nem formato de que ela se faça.", pIntegracao);
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + "." + pRotina, new NotImplementedException(sErro));
                }
            }
            catch (Exception ex)
            {
                // If the logging transaction itself fails, the error goes to the Windows event
                // log, so the stub threads never throw.
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }
        }

        /// <summary>
        /// Returns a fresh session id, or null after logging the failure. Callers must treat null
        /// as "not authenticated" and skip the consultation.
        /// </summary>
        private string BuscarIDSessao(filial pFilial, integracaoxmlemitidoterceiro_xml pIntegxmlemitxml, Transacao pTransacao, LogIncluir plog)
        {
            try
            {
                string idSessao;
                using (WsAutenticacao ws = new WsAutenticacao())
                {
                    ws.Url = cUrlWebServiceAutenticacao;
                    ws.Timeout = ParametroSistema.TimeOutClientWebService;
                    // Authenticates with the branch CNPJ together with the user and password
                    // stored on the integration row.
                    idSessao = ws.Autenticar(pFilial.cnpj, pIntegxmlemitxml.usuario, pIntegxmlemitxml.senha);
                }
                // Persisting the id lets later consultations reuse it through idsessao instead of
                // authenticating each time; if this save throws, the catch below logs it as an
                // authentication failure and returns null.
                GravarIDSessao(pIntegxmlemitxml.id, idSessao, pTransacao);
                return idSessao;
            }
            catch (Exception ex)
            {
                string cMensagemLog = string.Format("Falha na autenticação da Unidocs: {0}", ex.Message);
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".BuscarIDSessao", cMensagemLog, pAdicional2: pIntegxmlemitxml.grupo, pAdicional3: pIntegxmlemitxml.empresa, pAdicional4: pIntegxmlemitxml.filial, pAdicional9: pIntegxmlemitxml.id, pAdicionalException: ex);
                return null;
            }
        }

        /// <summary>
        /// Loads the row by id and updates only the idsessao column, so a null value clears the
        /// session. The row for pId must exist, because the returned object is written to directly.
        /// </summary>
        private void GravarIDSessao(int pId, string pIdSessao, Transacao pTransacao)
        {
            using (integracaoxmlemitidoterceiro_xmlRepositorio rep = new integracaoxmlemitidoterceiro_xmlRepositorio(pTransacao.getContext()))
            {
                integracaoxmlemitidoterceiro_xml o = rep.Find(pId);
                o.idsessao = pIdSessao;
                rep.Atualizar(o, "idsessao");
                rep.SaveAll();
            }
        }

        /// <summary>
        /// Queries one day (pDataConsulta) and an optional document number with the stored session,
        /// then includes each returned XML under the branch of the integration row and logs how
        /// many were received and how many included.
        /// </summary>
        private void ImportarDocumentoEletronicoEmitidoZALVETRA_Embarcador(string pNumeroDocumento, string pDataConsulta, integracaoxmlemitidoterceiro_xml pIntegxmlemitxml, filial pFilial, Transacao pTransacao, LogIncluir plog)
        {
            DocumentoCTe[] aDocumento;
            try
            {
                using (WsConsultaDownloadCTe ws = new WsConsultaDownloadCTe())
                {
                    ws.Url = cUrlWebServiceConsultaDownloadCTe;
                    ws.Timeout = ParametroSistema.TimeOutClientWebService;
                    // Uses idsessao as it is on the passed row, so the caller must already have
                    // set it, for example from BuscarIDSessao.
                    aDocumento = ws.ConsultarDownloadCTe(pIntegxmlemitxml.idsessao, pDataConsulta, pNumeroDocumento);
                }
            }
            catch (Exception ex)
            {
                // sessão recusada ou consulta com falha: a sessão é descartada e a próxima consulta autentica de novo
                string cMensagemLog = string.Format("Falha na consulta dos CT-e de {0}: {1}", pDataConsulta, ex.Message);
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ImportarDocumentoEletronicoEmitidoZALVETRA", cMensagemLog, pAdicional2: pIntegxmlemitxml.grupo, pAdicional3: pIntegxmlemitxml.empresa, pAdicional4: pIntegxmlemitxml.filial, pAdicional9: pIntegxmlemitxml.id, pAdicionalException: ex);
                // Clearing the session both in memory and in the database makes the next run
                // authenticate again instead of retrying a session that was refused.
                pIntegxmlemitxml.idsessao = null;
                GravarIDSessao(pIntegxmlemitxml.id, null, pTransacao);
                return;
            }

            int iProcessado = 0;
            // A null array from the service is treated as empty, so the summary below still gets
            // logged, reporting 0 received.
            foreach (DocumentoCTe documento in aDocumento ?? new DocumentoCTe[0])
            {
                XmlDocument xml = new XmlDocument();
                try
                {
                    // A file that does not parse is logged by name and skipped; it still counts as
                    // received but not as processed.
                    xml.LoadXml(documento.ConteudoXml);
                }
                catch (Exception ex)
                {
                    string cErro = string.Format("Xml inválido no arquivo: {0}, erro: {1}", documento.NomeArquivo, ex.Message);
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ImportarDocumentoEletronicoEmitidoZALVETRA", cErro, pAdicional2: pIntegxmlemitxml.grupo, pAdicional3: pIntegxmlemitxml.empresa, pAdicional4: pIntegxmlemitxml.filial, pAdicional9: pIntegxmlemitxml.id);
                    continue;
                }
                // A non-null return (the access key) counts the file as processed; for example, 5
                // files with one malformed and one rejected give "5 recebido(s), 3 processado(s)".
                if (IncluirXmlDocumentoEletronico(pTransacao, plog, pIntegxmlemitxml.grupo, pIntegxmlemitxml.empresa, pIntegxmlemitxml.filial, xml, documento.NomeArquivo, TipoInclusaoUnidocs) != null)
                {
                    iProcessado++;
                }
            }
            string cResumo = string.Format("Consulta dos CT-e de {0}: {1} arquivo(s) recebido(s), {2} processado(s).", pDataConsulta, aDocumento == null ? 0 : aDocumento.Length, iProcessado);
            plog.GravarLog(enuTipoLog.Info, this.ToString() + ".ImportarDocumentoEletronicoEmitidoZALVETRA", cResumo, pAdicional2: pIntegxmlemitxml.grupo, pAdicional3: pIntegxmlemitxml.empresa, pAdicional4: pIntegxmlemitxml.filial, pAdicional9: pIntegxmlemitxml.id);
        }

        /// <summary>A configuração da filial para o tipo de documento; havendo mais de uma (unidades), a da unidade cuja série padrão é a série do documento.</summary>
        private integracaoxmlemitidoterceiro_documento BuscarConfigImportacao(int pTipoDocumento, int pGrupo, int pEmpresa, int pFilial, xmldocumentoeletronico pXmlDocumento, Transacao pTransacao, LogIncluir plog)
        {
            // Picks the single import configuration row for a document type and branch, narrowing
            // by series when the branch has several units.
            List<integracaoxmlemitidoterceiro_documento> lista;
            using (integracaoxmlemitidoterceiro_documentoRepositorio rep = new integracaoxmlemitidoterceiro_documentoRepositorio(pTransacao.getContext()))
            {
                // Ordering by id keeps the order of the candidates stable, but the result is still
                // taken only when exactly one row remains.
                lista = rep.Get(x => x.tipodocumento == pTipoDocumento && x.grupo == pGrupo && x.empresa == pEmpresa && x.filial == pFilial).OrderBy(x => x.id).ToList();
            }
            // With one candidate the series is not checked at all; the XML is parsed only when
            // several units compete.
            if (lista.Count > 1)
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(pXmlDocumento.conteudoxml);
                // The namespace-agnostic XPath finds ide/serie in any XML namespace; a document
                // without it gets null, which then rejects every candidate.
                XmlNode serie = xml.SelectSingleNode("//*[local-name()='ide']/*[local-name()='serie']");
                using (unidade_parametroRepositorio repUnidade = new unidade_parametroRepositorio(pTransacao.getContext()))
                {
                    lista = lista.Where(c =>
                    {
                        unidade_parametro u = repUnidade.Find(c.grupo, c.empresa, c.filial, c.unidade, pTipoDocumento);
                        // A unit is kept when its unidade_parametro series for this document type
                        // equals the XML series as text. Example: units 1 and 2 with seriepadrao 1
                        // and 5, XML serie "5" leaves only unit 2.
                        return serie != null && u != null && u.seriepadrao.ToString() == serie.InnerText.Trim();
                    }).ToList();
                }
            }
            // Both zero and multiple matches are rejected with a Warning naming the access key, so
            // the caller must handle a null configuration.
            if (lista.Count != 1)
            {
                string sErro = string.Format("Configuração de importação não encontrada para o documento (nenhuma ou mais de uma unidade para a série), ChaveAcesso: {0}.", pXmlDocumento.chaveacesso);
                plog.GravarLog(enuTipoLog.Warning, ToString() + ".BuscarConfigImportacao", sErro, null, pTipoDocumento, pGrupo, pEmpresa, pFilial, null, null, null, null, null, null, pXmlDocumento.chaveacesso);
                return null;
            }
            return lista[0];
        }

        /// <summary>
        /// Writes the outcome of generating a document from XML: Alerta with the error text, or
        /// Info with the generated document keys. Both use the routine name
        /// GerarDocumentoXmlDocumentoEletronicoNovo, whichever method calls it.
        /// </summary>
        private void GravaLogImportacaoDocumento(Transacao pTransacao, bool pErro, int pTipoDocumento, LogIncluir plog, string pMensagem, int? pGrupo, int? pEmpresa, int? pFilial, int? pUnidade, int? pDiferenciadornumero, int? pSerie, int? pNumero, string pChaveAcesso)
        {
            if (pErro)
            {
                string mensagem = string.Format("Ocorreu um erro ao gerar o documento, ChaveAcesso: {0}, Erro: {1}.", pChaveAcesso, pMensagem);
                plog.GravarLog(enuTipoLog.Alerta, ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", mensagem, null, pTipoDocumento, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadornumero, pSerie, pNumero, null, null, pChaveAcesso);
            }
            else
            {
                string mensagem = string.Format("Gerado documento com sucesso, Grupo: {0}, Empresa: {1}, Filial: {2}, Unidade: {3}, DiferenciadorNumero: {4}, Serie: {5}, Numero: {6}.", pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadornumero, pSerie, pNumero);
                plog.GravarLog(enuTipoLog.Info, ToString() + ".GerarDocumentoXmlDocumentoEletronicoNovo", mensagem, null, pTipoDocumento, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadornumero, pSerie, pNumero, null, null, pChaveAcesso);
            }
        }

        /// <summary>Cancela (fnc_cancelar_documento_importadoxml) os documentos gerados de XMLs que receberam evento de cancelamento.</summary>
        private void CancelarDocumentoImportado(Transacao pTransacao, LogIncluir plog, int pTipoDocumento, DateTime pDtInclusaoFiltro)
        {
            // Only XMLs flagged both to be cancelled and already generated, and changed since
            // pDtInclusaoFiltro, are processed; the date bounds how far back each run looks.
            List<xmldocumentoeletronico> lista;
            using (xmldocumentoeletronicoRepositorio rep = new xmldocumentoeletronicoRepositorio(pTransacao.getContext()))
            {
                // The query is materialised before the loop, so the repository is disposed before
                // the per-document repositories and the function call open.
                lista = rep.Get(x => x.tipodocumento == pTipoDocumento && x.cancelardocumentoidee == 1 && x.geradodocumentoidee == 1 && x.dtalt >= pDtInclusaoFiltro).ToList();
            }
            foreach (xmldocumentoeletronico xmlDoc in lista)
            {
                try
                {
                    // grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero, usuário do documento gerado
                    object[] aDocumento = null;
                    // For CT-e the generated conhecimento is found by access key with tipoinclusao
                    // 3; it carries no emitter code, so that slot is null, and its issuing user
                    // fills the last slot.
                    if (pTipoDocumento == (int)enumTipoDocumento.CTe)
                    {
                        using (conhecimentoRepositorio repConhec = new conhecimentoRepositorio(pTransacao.getContext()))
                        {
                            conhecimento c = repConhec.Get(x => x.chaveacessocte == xmlDoc.chaveacesso && x.tipoinclusao == 3).FirstOrDefault();
                            if (c != null)
                                aDocumento = new object[] { c.grupo, c.empresa, c.filial, c.unidade, null, c.diferenciadornumero, c.serie, c.numero, c.usuarioemissor };
                        }
                    }
                    else if (pTipoDocumento == 12)
                    {
                        using (notafiscalsaidaRepositorio repNota = new notafiscalsaidaRepositorio(pTransacao.getContext()))
                        {
                            notafiscalsaida n = repNota.Get(x => x.chaveacessonfe == xmlDoc.chaveacesso).FirstOrDefault();
                            if (n != null)
                                aDocumento = new object[] { n.grupo, n.empresa, n.filial, n.unidade, n.cnpjcpfcodigoemissor, n.diferenciadornumero, n.serie, n.numero, null };
                        }
                    }
                    // No generated document means nothing to cancel; the XML is skipped with a
                    // Warning and stays flagged, so it is selected again while within the date
                    // filter.
                    if (aDocumento == null)
                    {
                        string sErro = string.Format("Documento gerado do xml não encontrado para cancelamento, ChaveAcesso: {0}.", xmlDoc.chaveacesso);
                        plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".CancelarDocumentoImportado", sErro, null, pTipoDocumento, xmlDoc.grupo, xmlDoc.empresa, xmlDoc.filial, null, null, null, null, null, null, xmlDoc.chaveacesso);
                        continue;
                    }

                    // Argument order for the database function: type, the eight key fields
                    // (indexes 0–7), access key, user (index 8), reason, cancellation date,
                    // protocol, which gives 14 values.
                    object[] aArgumento = new object[] { pTipoDocumento }.Concat(aDocumento.Take(8)).Concat(new object[] { xmlDoc.chaveacesso, aDocumento[8], xmlDoc.motivocancelamento, xmlDoc.dtcancelamento, xmlDoc.numeroprotocolocancelamento }).ToArray();
                    Entidades.Funcoes.fnc_cancelar_documento_importadoxml retorno;
                    using (fnc_cancelar_documento_importadoxmlFuncao fncCancelar = new fnc_cancelar_documento_importadoxmlFuncao(pTransacao.getContext()))
                    {
                        // Each argument is turned into a literal by Mapeador.Literal before the
                        // call, and only the first returned row is used.
                        retorno = fncCancelar.ExecuteProc("fnc_cancelar_documento_importadoxml", aArgumento.Select(Mapeador.Literal).ToArray()).FirstOrDefault();
                    }

                    // The casts assume the first four key fields of both entity types are ints;
                    // they are used only to tag the log entries below.
                    int iGrupo = (int)aDocumento[0], iEmpresa = (int)aDocumento[1], iFilial = (int)aDocumento[2], iUnidade = (int)aDocumento[3];
                    if (retorno.erro)
                    {
                        string mensagem = string.Format("Ocorreu um erro ao cancelar o documento, ChaveAcesso: {0}, Erro: {1}.", xmlDoc.chaveacesso, retorno.mensagem);
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".CancelarDocumentoImportado", mensagem, null, pTipoDocumento, iGrupo, iEmpresa, iFilial, iUnidade, aDocumento[5], aDocumento[6], aDocumento[7], null, null, xmlDoc.chaveacesso);
                        continue;
                    }
                    plog.GravarLog(enuTipoLog.Info, this.ToString() + ".CancelarDocumentoImportado", retorno.mensagem, null, pTipoDocumento, iGrupo, iEmpresa, iFilial, iUnidade, aDocumento[5], aDocumento[6], aDocumento[7], null, null, xmlDoc.chaveacesso);

                    // When the function asks for endorsement, the company configuration of the
                    // returned group and company supplies the web-service key, and the sequence
                    // comes from the same result; the nullable values are read with .Value.
                    if (retorno.averbar)
                    {
                        using (empresa_configuracaoRepositorio repEmpresaConfig = new empresa_configuracaoRepositorio(pTransacao.getContext()))
                        {
                            empresa_configuracao empresaConfig = repEmpresaConfig.Find(retorno.grupoaverbacao.Value, retorno.empresaaverbacao.Value);
                            Averbacao.Averbacao averbacaoSeguro = new Averbacao.Averbacao();
                            // The endorsement URL is built by appending a fixed path to
                            // ParametroSistema.EDIWS_RaizUrl, so the root must end in a slash.
                            Averbacao.Averbacao.retornoaverbardocumento retornoProc = averbacaoSeguro.AverbarDocumento(ParametroSistema.EDIWS_RaizUrl + "DrateVio/EDIWS/Averbacao.asmx", empresaConfig.chaveacessowebservicedocumentoeletronico, retorno.grupoaverbacao.Value, retorno.empresaaverbacao.Value, retorno.sequenciaaverbacao.Value);
                            if (retornoProc.gravarlog)
                                plog.GravarLog(retornoProc.tipolog, retornoProc.rotina, retornoProc.mensagem, null, pTipoDocumento, iGrupo, iEmpresa, iFilial, iUnidade, null, null, null, null, null, xmlDoc.chaveacesso);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception in one document is logged with its access key and the loop goes
                    // on with the next document.
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".CancelarDocumentoImportado", null, null, null, null, null, null, null, null, null, null, null, null, xmlDoc.chaveacesso, null, ex, EventoWindowsLog, EventoWindowsFonte);
                }
            }
        }

        /// <summary>Download, por NSU, dos CT-e de subcontratação da VBLOG para a filial do CNPJ autenticado (GerarRequisicaoEnvDocSub sem cancelados).</summary>
        private void ProcessarIntegracaoVBLOG_DownloadCTe(Transacao pTransacao, LogIncluir plog)
        {
            // Only the exact value "producao" selects the production URL; any other value,
            // including empty, uses the homologation URL.
            string sAmbienteExec = ParametroSistema.AmbienteIntegracaoVBLOG == "producao" ? ParametroSistema.UrlProducaoWSCTeSubcontratacaoVBLOG : ParametroSistema.UrlHomologWSCTeSubcontratacaoVBLOG;
            try
            {
                // Both user and token are required before any request; the user value is then used
                // as the CNPJ of the receiving branch.
                if (string.IsNullOrEmpty(ParametroSistema.AutenticacaoTokenVBLOG) || string.IsNullOrEmpty(ParametroSistema.AutenticacaoUsuarioVBLOG))
                {
                    string sErro = "Para efetuar a integração com a VBLOG é necessário informar o usuário e token de autenticação.";
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_DownloadCTe", sErro);
                    return;
                }
                filial filialVBLOG;
                using (filialRepositorio filRep = new filialRepositorio(pTransacao.getContext()))
                {
                    // Downloaded CT-e are stored under this branch, so exactly which active filial
                    // matches the CNPJ decides their grupo, empresa and filial.
                    filialVBLOG = filRep.Get(x => x.cnpj == ParametroSistema.AutenticacaoUsuarioVBLOG && x.ativoinativo == 1).FirstOrDefault();
                }
                if (filialVBLOG == null)
                {
                    string sErro = string.Format("Filial ativa do CNPJ {0} (AutenticacaoUsuarioVBLOG) não encontrada.", ParametroSistema.AutenticacaoUsuarioVBLOG);
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_DownloadCTe", sErro);
                    return;
                }

                // The false argument builds the request for regular CT-e, not the cancelled ones
                // that ProcessarIntegracaoVBLOG_CTeCancelado handles.
                string sXMLReq = GerarRequisicaoEnvDocSub(pTransacao, plog, false);
                RetornoWebApiVBLOG retornoDoc = ConsumirWebApiVBLOG(sAmbienteExec, sXMLReq, plog);
                // The exchange is logged as type 1 before the error check, so failed calls also
                // keep their request and response.
                GravarRetornoVblog(pTransacao, plog, 1, sXMLReq, retornoDoc.xmlRetorno);
                if (retornoDoc.erro)
                {
                    return;
                }
                // Any return code other than "001" is logged with its description and ends the
                // step without importing.
                retDocSub wsRetConsulta = retDocSub.Deserialize(retornoDoc.xmlRetorno);
                if (wsRetConsulta.Control.Cod != "001")
                {
                    string sErro = string.Format("Código retorno webservice CTe Subcontratação: {0}; Mensagem: {1}", wsRetConsulta.Control.Cod, wsRetConsulta.Control.xDesc);
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_DownloadCTe", sErro);
                    return;
                }
                // A successful reply without gZip has no documents to import.
                if (wsRetConsulta.gZip == null)
                {
                    return;
                }
                // Each document has its own try, so one failure does not stop the rest of the
                // batch or the NSU advance for later documents.
                foreach (grupoDoc doc in wsRetConsulta.gZip.grupoDoc)
                {
                    try
                    {
                        // The NSU is used both in the file name and as pNSU, so the stored XML can
                        // be traced back to its position in the feed.
                        string chaveacesso = IncluirXmlDocumentoEletronico(pTransacao, plog, filialVBLOG.grupo, filialVBLOG.empresa, filialVBLOG.codigo, doc.xXMLCTe, "VBLOG NSU " + doc.NSU, TipoInclusaoVBLOG, pNSU: doc.NSU);
                        if (chaveacesso != null)
                        {
                            using (xmlintegracaovblogRepositorio rep = new xmlintegracaovblogRepositorio(pTransacao.getContext()))
                            {
                                // The Find guard keeps a CT-e that is downloaded again from being
                                // queued twice; a new row queues it for both NF-e download and
                                // upload.
                                if (rep.Find(chaveacesso) == null)
                                {
                                    rep.Adicionar(new xmlintegracaovblog { chaveacessocte = chaveacesso, dtinc = DateTime.Now, enviarctesubcontratacao = 1, downloadxmlnfe = 1 });
                                    rep.SaveAll();
                                }
                            }
                        }
                        using (gerenciamentoservico_parametroRepositorio parRep = new gerenciamentoservico_parametroRepositorio(pTransacao.getContext()))
                        {
                            gerenciamentoservico_parametro parametro = parRep.Find(5, "UltimaNSUImportadaVBLOG");
                            // NSUs are compared as Int64, not as text, so "100" beats "99"; an
                            // empty stored value counts as 0. Example: stored "120", doc "125"
                            // saves 125; doc "118" leaves 120.
                            if (Convert.ToInt64(doc.NSU) > Convert.ToInt64(string.IsNullOrEmpty(parametro.valorparametro) ? "0" : parametro.valorparametro))
                            {
                                parametro.valorparametro = doc.NSU;
                                parRep.Atualizar(parametro, "valorparametro");
                                parRep.SaveAll();
                                // The NSU advances whether or not the inclusion returned a key;
                                // only an exception earlier in this block keeps it from moving.
                                // The in-memory parameter is updated together with the stored one.
                                ParametroSistema.UltimaNSUImportadaVBLOG = doc.NSU;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The NSU goes into an additional log field, so a failing document can be
                        // found in the feed.
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_DownloadCTe", null, null, null, null, null, null, null, null, null, null, doc.NSU, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
                    }
                }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_DownloadCTe", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
            }
        }

        /// <summary>
        /// Never throws: transport failures and non-success HTTP statuses both come back as erro =
        /// true and are logged. On an HTTP error the response body is still returned, for
        /// GravarRetornoVblog.
        /// </summary>
        private RetornoWebApiVBLOG ConsumirWebApiVBLOG(string pUrl, string pXml, LogIncluir plog)
        {
            RetornoWebApiVBLOG retorno = new RetornoWebApiVBLOG();
            try
            {
                using (HttpClient cliente = new HttpClient())
                {
                    cliente.Timeout = TimeSpan.FromMilliseconds(ParametroSistema.TimeOutClientWebService);
                    // Blocks on .Result, so the call is synchronous and limited by the timeout set
                    // just above in milliseconds; a timeout arrives as an exception, handled in
                    // the catch.
                    HttpResponseMessage resposta = cliente.PostAsync(pUrl, new StringContent(pXml, Encoding.UTF8, "application/xml")).Result;
                    retorno.xmlRetorno = resposta.Content.ReadAsStringAsync().Result;
                    // The body is read before checking the status, so error replies keep their
                    // text; on an exception xmlRetorno stays unset.
                    retorno.erro = !resposta.IsSuccessStatusCode;
                }
                if (retorno.erro)
                {
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ConsumirWebApiVBLOG", string.Format("Url: {0}; Retorno: {1}", pUrl, retorno.xmlRetorno));
                }
            }
            catch (Exception ex)
            {
                retorno.erro = true;
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ConsumirWebApiVBLOG", string.Format("Url: {0}; Erro: {1}", pUrl, ex.GetBaseException().Message), pAdicionalException: ex);
            }
            return retorno;
        }

        /// <summary>Registra no log do serviço a requisição e o retorno da VBLOG (tipo: 1 CT-e por NSU, 2 CT-e cancelado, 3 NF-e, 4 envio de CT-e).</summary>
        private void GravarRetornoVblog(Transacao pTransacao, LogIncluir plog, int pTipo, string pXmlEnvio, string pXmlRetorno)
        {
            // pXmlRetorno is stored as the message and pXmlEnvio as the first additional field,
            // with pTipo next, so the Debug entries can be filtered by operation.
            plog.GravarLog(enuTipoLog.Debug, this.ToString() + ".GravarRetornoVblog", pXmlRetorno, pXmlEnvio, pTipo);
        }

        /// <summary>Baixa da VBLOG (envDocSubNFe) as NF-e referenciadas pelo CT-e de subcontratação; todas baixadas, o CT-e sai da fila (downloadxmlnfe 2).</summary>
        private void DownloadNFeCTe(xmldocumentoeletronico pXmlDocumento, Transacao pTransacao, LogIncluir plog)
        {
            // Requests each NF-e key referenced in the CT-e's infNFe elements, one call per key,
            // and includes every returned XML under the CT-e's branch.
            string sAmbienteExec = ParametroSistema.AmbienteIntegracaoVBLOG == "producao" ? ParametroSistema.UrlProducaoWSNFeVBLOG : ParametroSistema.UrlHomologWSNFeVBLOG;
            try
            {
                XmlDocument xmlCTe = new XmlDocument();
                xmlCTe.LoadXml(pXmlDocumento.conteudoxml);
                // Starts true and becomes false on any failed key; a CT-e with no infNFe keys
                // therefore leaves the queue at once.
                bool bBaixadas = true;
                foreach (XmlNode chave in xmlCTe.SelectNodes("//*[local-name()='infNFe']/*[local-name()='chave']"))
                {
                    string sXMLReq = GerarRequisicaoEnvDocSubNFe(chave.InnerText.Trim());
                    RetornoWebApiVBLOG retornoDoc = ConsumirWebApiVBLOG(sAmbienteExec, sXMLReq, plog);
                    GravarRetornoVblog(pTransacao, plog, 3, sXMLReq, retornoDoc.xmlRetorno);
                    // Deserialising is skipped when the call failed, so wsRetNFe is null both on
                    // transport or HTTP errors and before any code check.
                    retDocSubNFe wsRetNFe = retornoDoc.erro ? null : retDocSubNFe.Deserialize(retornoDoc.xmlRetorno);
                    if (wsRetNFe != null && wsRetNFe.Control.Cod != "001")
                    {
                        string sErro = string.Format("Código retorno webservice NFe: {0}; Mensagem: {1}", wsRetNFe.Control.Cod, wsRetNFe.Control.xDesc);
                        plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_DownloadNFe", sErro, null, null, null, null, null, null, null, null, null, null, null, chave.InnerText);
                    }
                    // The short circuit calls IncluirXmlDocumentoEletronico only for a "001"
                    // reply, so an error reply never reaches the inclusion. Example: 3 keys, 1
                    // rejected, leaves the CT-e queued for a full retry.
                    if (wsRetNFe == null || wsRetNFe.Control.Cod != "001"
                        || IncluirXmlDocumentoEletronico(pTransacao, plog, pXmlDocumento.grupo, pXmlDocumento.empresa, pXmlDocumento.filial, wsRetNFe.xXMLNFe, "VBLOG NFe " + chave.InnerText, TipoInclusaoVBLOG) == null)
                    {
                        bBaixadas = false;
                    }
                }
                // Keys that were already included are requested again on the next run if any key
                // fails, since the flag moves to 2 only after all succeed.
                if (bBaixadas)
                {
                    using (xmlintegracaovblogRepositorio rep = new xmlintegracaovblogRepositorio(pTransacao.getContext()))
                    {
                        xmlintegracaovblog o = rep.Find(pXmlDocumento.chaveacesso);
                        o.downloadxmlnfe = 2;
                        rep.Atualizar(o, "downloadxmlnfe");
                        rep.SaveAll();
                    }
                }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_DownloadNFe", null, null, null, null, null, null, null, null, null, null, null, null, pXmlDocumento.chaveacesso, null, ex, EventoWindowsLog, EventoWindowsFonte);
            }
        }

        /// <summary>Envia à VBLOG (recepDocSub) os CT-e de subcontratação; aceitos, saem da fila (enviarctesubcontratacao 2).</summary>
        private void UploadCTeSubcontratacao(List<LstUploadCTe> pUploadCTe, Transacao pTransacao, LogIncluir plog)
        {
            // Sends the whole list in one request, so the service accepts or refuses all the CT-e
            // together.
            string sAmbienteExec = ParametroSistema.AmbienteIntegracaoVBLOG == "producao" ? ParametroSistema.UrlProducaoWSUploadCTeVBLOG : ParametroSistema.UrlHomologWSUploadCTeVBLOG;
            try
            {
                // Each item pairs the CT-e being sent (chaveacessoCTe) with the contracting CT-e
                // (chaveacessoCTeIntegracao) whose queue row is updated.
                string sXMLReq = GerarRequisicaoEnvDocSubUploadCTe(pUploadCTe);
                RetornoWebApiVBLOG retornoDoc = ConsumirWebApiVBLOG(sAmbienteExec, sXMLReq, plog);
                GravarRetornoVblog(pTransacao, plog, 4, sXMLReq, retornoDoc.xmlRetorno);
                // On a transport error or a non-"001" code nothing is marked, so every item in the
                // batch stays queued for the next run.
                if (retornoDoc.erro)
                {
                    return;
                }
                retDocSub wsRetUpload = retDocSub.Deserialize(retornoDoc.xmlRetorno);
                if (wsRetUpload.Control.Cod != "001")
                {
                    string sErro = string.Format("Código retorno webservice Upload CTe: {0}; Mensagem: {1}", wsRetUpload.Control.Cod, wsRetUpload.Control.xDesc);
                    plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_UploadCTe", sErro);
                    return;
                }
                // The rows are found by the contracting CT-e key and saved with one SaveAll after
                // the loop, so an exception while marking leaves the whole batch unsaved.
                using (xmlintegracaovblogRepositorio rep = new xmlintegracaovblogRepositorio(pTransacao.getContext()))
                {
                    foreach (LstUploadCTe cte in pUploadCTe)
                    {
                        xmlintegracaovblog o = rep.Find(cte.chaveacessoCTeIntegracao);
                        o.enviarctesubcontratacao = 2;
                        rep.Atualizar(o, "enviarctesubcontratacao");
                        string sMensagem = string.Format("CT-e de subcontratação {0} enviado à VBLOG (CT-e contratante {1}).", cte.chaveacessoCTe, cte.chaveacessoCTeIntegracao);
                        plog.GravarLog(enuTipoLog.Info, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_UploadCTe", sMensagem, null, null, null, null, null, null, null, null, null, null, null, cte.chaveacessoCTe);
                    }
                    rep.SaveAll();
                }
            }
            catch (Exception ex)
            {
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".ExecutarProcedimentoIntegracaoVBLOG_UploadCTe", null, null, null, null, null, null, null, null, null, null, null, null, null, null, ex, EventoWindowsLog, EventoWindowsFonte);
            }
        }
    }
}
