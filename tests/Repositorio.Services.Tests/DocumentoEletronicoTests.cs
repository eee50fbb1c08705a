/*
 * Runs the ProcessamentoDocumentoEletronico service end to end against the database, with its
 * EDIWS base URL pointed at a local stub server on the STUBPORT port. Before each test the
 * constructor removes grupo 800–899 rows and sets this service's parameters. Each test seeds lots,
 * documents, insurance filings or cancellation requests through the insert helpers. It then calls
 * Executar, which switches on only the routines under test, runs the service until a condition
 * holds or 30 seconds pass, and stops it. The assertions then check the resulting states, attempt
 * counters and the messages written to logservico and gerardocumentoautomatico_log.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Repositorio.Services.Tests
{
    /// <summary>O serviço DocumentoEletronico pelo seu ExecutarProcedimento, com os servidores locais (stubs) no lugar do EDIWS.</summary>
    public class DocumentoEletronicoTests
    {
        /// <summary>
        /// Service code under which the parameters are written and by which the logservico rows are
        /// filtered (codigoservico = 5).
        /// </summary>
        private const int Servico = 5;
        /// <summary>
        /// Every routine flag that Executar writes. Any routine not named by a test is set to
        /// "false", so it cannot touch the seeded rows or add log lines.
        /// </summary>
        private static readonly string[] Rotinas = { "processarLote", "processarRetornoEnvioLote", "SincronizarLoteDocumento", "processarAverbacaoCTe", "processarAverbacaoNFS",
            "processarAverbacaoMDFe", "processarAverbacaoColeta", "processarAverbacaoRecibo", "DownloadXMLChaveAcesso", "processarValePedagio", "processarCancelamentoPEF", "processarCancelamentoGerenciamentoRisco" };

        public DocumentoEletronicoTests()
        {
            // xUnit creates a new instance for each test, so this cleanup runs before every test
            // and each one starts without grupo 800–899 rows.
            foreach (string tabela in new[] { "documentoeletronicolote", "documentoeletronicolote_documento", "empresa_configuracao", "dratevioi_empresa_configuracao", "xmldownload",
                "xmldocumentoeletronico", "gerardocumentoautomatico_valepedagio", "valepedagio", "pagamentoeletronicofrete", "manifestoeletronico", "unidade_parametro", "averbacaoseguro" })
            {
                Banco.Executar("DELETE FROM " + tabela + " WHERE grupo BETWEEN 800 AND 899");
            }
            // gerenciamentorisco is keyed by grupodocumentoorigem, not grupo, so it is cleaned
            // separately.
            Banco.Executar("DELETE FROM gerenciamentorisco WHERE grupodocumentoorigem BETWEEN 800 AND 899");
            // Empresa 1 gets the key 'CHAVE800' and empresa 2 an empty key, and empresa 4 gets no
            // row at all. The tests rely on these three cases: accepted, rejected by the EDIWS
            // stub, and reported as having no configuration.
            Banco.Executar("INSERT INTO empresa_configuracao VALUES (800, 1, 'CHAVE800', 1), (800, 2, '', 1)");
            Banco.Parametro(Servico, "EDIWS_RaizUrl", "http://127.0.0.1:" + Environment.GetEnvironmentVariable("STUBPORT"));
            Banco.Parametro(Servico, "TempoPadraoProcessamento", "1");
            Banco.Parametro(Servico, "TipoIntervaloProcessamento", "2");
        }

        /// <summary>Liga só as rotinas dadas, executa como o início (bNonStop) até a condição valer e para o serviço como o início para.</summary>
        private static void Executar(Func<bool> pCondicao, params string[] pRotinas)
        {
            // Writes "true" for the routines passed in and "false" for all the others in Rotinas.
            foreach (string rotina in Rotinas)
            {
                Banco.Parametro(Servico, rotina, Array.IndexOf(pRotinas, rotina) >= 0 ? "true" : "false");
            }
            var servico = new ProcessamentoDocumentoEletronico.ProcessamentoDocumentoEletronico();
            // With bNonStop set, ExecutarProcedimento starts the processing. The loop below then
            // polls while that work goes on.
            servico.bNonStop = true;
            servico.ExecutarProcedimento();
            var relogio = Stopwatch.StartNew();
            // Polls every 200 ms for at most 30 seconds. A timeout does not fail the test by
            // itself, so a condition that is never met shows up as failing assertions afterwards.
            while (!pCondicao() && relogio.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(200);
            }
            // Clearing bNonStop and calling ExecutarProcedimento again stops the service, so the
            // assertions read rows it is no longer changing.
            servico.bNonStop = false;
            servico.ExecutarProcedimento();
        }

        /// <summary>
        /// Inserts by column position into grupo 800. pRecibo is written unquoted, so callers pass
        /// either a number or the text "NULL".
        /// </summary>
        private static void Lote(int pEmpresa, string pUF, int pTipoDocumento, long pNumeroLote, int pSituacao, string pRecibo, int pTentativas = 0)
        {
            Banco.Executar(String.Format("INSERT INTO documentoeletronicolote VALUES (800, {0}, '{1}', {2}, {3}, 1, 1, {4}, {5}, 7, {6})", pEmpresa, pUF, pTipoDocumento, pNumeroLote, pSituacao, pRecibo, pTentativas));
        }

        private static void Documento(int pEmpresa, string pUF, int pTipoDocumento, long pNumeroLote, string pChave, int pSituacao)
        {
            // The lot number ({3}) is also used as numerosequenciadocumento, which ties the
            // document number to the lot number.
            Banco.Executar(String.Format("INSERT INTO documentoeletronicolote_documento (grupo, empresa, uf, tipodocumento, numerolote, chaveacesso, situacao, filialdocumento, unidadedocumento, diferenciadornumerodocumento, seriedocumento, numerosequenciadocumento) " +
                "VALUES (800, {0}, '{1}', {2}, {3}, '{4}', {5}, 1, 1, 1, 1, {3})", pEmpresa, pUF, pTipoDocumento, pNumeroLote, pChave, pSituacao));
        }

        private static void Averbacao(int pEmpresa, long pSequencia, int pSituacao, int pNumero)
        {
            // Every filing is created with tipodocumento 6, evento 1 and zero attempts. pNumero is
            // the document number the filing refers to.
            Banco.Executar(String.Format("INSERT INTO averbacaoseguro (grupo, empresa, sequencia, tipodocumento, evento, situacao, qtdtentativatransmissao, dtinc, filialdocumento, unidadedocumento, " +
                "diferenciadornumerodocumento, seriedocumento, numerodocumento, filialaverbacao, unidadeaverbacao) VALUES (800, {0}, {1}, 6, 1, {2}, 0, now(), 1, 1, 1, 1, {3}, 1, 1)", pEmpresa, pSequencia, pSituacao, pNumero));
        }

        /// <summary>
        /// The caller supplies everything after SELECT, for example "situacao FROM ...".
        /// </summary>
        private static int Inteiro(string pSql)
        {
            return Banco.Escalar<int>("SELECT " + pSql);
        }

        /// <summary>
        /// The caller supplies everything after FROM, table and WHERE included.
        /// </summary>
        private static long Contar(string pSql)
        {
            return Banco.Escalar<long>("SELECT count(*) FROM " + pSql);
        }

        [Fact]
        public void Lote_a_enviar_recebe_o_recibo_e_o_retorno_autoriza_os_documentos_mantendo_as_tentativas()
        {
            // The lot starts in situacao 1 with 2 attempts and two documents in situacao 1.
            Lote(1, "SP", 6, 800001, 1, "NULL", 2);
            Documento(1, "SP", 6, 800001, "CTE800001A", 1);
            Documento(1, "SP", 6, 800001, "CTE800001B", 1);

            // The wait requires situacao 3 and the attempt count still at 2, so a successful send
            // and return must not add an attempt.
            Executar(() => Banco.Escalar<int>("SELECT situacao FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800001") == 3
                && Banco.Escalar<int>("SELECT qtdtentativatransmissao FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800001") == 2, "processarLote");

            Assert.NotNull(Banco.Escalar<long?>("SELECT numeroreciboentrega FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800001"));
            Assert.Equal(3, Banco.Escalar<int>("SELECT situacao FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800001"));
            Assert.Equal(2, Banco.Escalar<int>("SELECT qtdtentativatransmissao FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800001"));
            Assert.Equal(2, Contar("documentoeletronicolote_documento WHERE grupo = 800 AND numerolote = 800001 AND situacao = 3 AND descricaostatusresposta LIKE '100 - Autorizado o uso, protocolo %'"));
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 1 AND rotina LIKE '%.processarLote' AND mensagem LIKE '%EnviarLoteDocumentoEletronicoLote%800001)%Lote recebido com sucesso%'"));
        }
        [Fact]
        public void Lote_enviado_tem_o_retorno_consultado_pelo_recibo_e_os_documentos_autorizados()
        {
            // The lot is already in situacao 2 with receipt 800002. The filing refers to document
            // number 800002, which is the same number the Documento helper gives the lot's
            // document.
            Lote(1, "SP", 6, 800002, 2, "800002");
            Documento(1, "SP", 6, 800002, "CTE800002A", 2);
            Averbacao(1, 8002, 1, 800002);

            // The wait also covers the filing, because the return is expected to move it from
            // situacao 1 to 2 with a protocol.
            Executar(() => Inteiro("situacao FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800002") == 3
                && Inteiro("situacao FROM averbacaoseguro WHERE grupo = 800 AND sequencia = 8002") == 2, "processarRetornoEnvioLote");

            Assert.Equal(3, Inteiro("situacao FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800002"));
            Assert.Equal("100 - Autorizado o uso, protocolo 800002001", Banco.Escalar<string>("SELECT descricaostatusresposta FROM documentoeletronicolote_documento WHERE chaveacesso = 'CTE800002A'"));
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 1 AND rotina LIKE '%.processarRetornoEnvioLote' AND mensagem LIKE '%800002)%LOTE PROCESSADO'"));
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 1 AND rotina LIKE '%.processarRetornoEnvioLote' AND mensagem LIKE '%800002)%protocolo 800002001'"));
            Assert.Equal(1, Contar("averbacaoseguro WHERE grupo = 800 AND sequencia = 8002 AND situacao = 2 AND protocolo IS NOT NULL"));
        }

        [Fact]
        public void Lote_sem_recibo_nao_e_consultado_e_conta_a_tentativa_e_no_limite_o_lote_nao_e_mais_processado()
        {
            // Lot 800003 is in situacao 2 with no receipt and 2 attempts, so the next failure
            // brings it to the limit of 3. Lot 800013 is already at 3 attempts and must stay
            // untouched.
            Lote(1, "SP", 6, 800003, 2, "NULL", 2);
            Lote(1, "SP", 6, 800013, 1, "NULL", 3);

            Executar(() => Inteiro("qtdtentativatransmissao FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800003") == 3, "processarLote", "processarRetornoEnvioLote");

            // The missing receipt only adds an attempt, so the situation stays 2.
            Assert.Equal(2, Inteiro("situacao FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800003"));
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 3 AND mensagem = 'Não é possível consultar o retorno do Lote, número do recibo não informado.' AND parametros LIKE '%pAdicional8=800003;%'"));
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 3 AND mensagem = 'Lote 800003 atingiu o limite de 3 tentativas e não será mais processado.'"));
            Assert.Equal(1, Contar("documentoeletronicolote WHERE grupo = 800 AND numerolote = 800013 AND situacao = 1 AND numeroreciboentrega IS NULL AND qtdtentativatransmissao = 3"));
            // No log line mentions 800013, which shows that a lot already at the limit is skipped
            // before any work is done.
            Assert.Equal(0, Contar("logservico WHERE codigoservico = 5 AND (mensagem LIKE '%800013%' OR parametros LIKE '%=800013;%')"));
        }

        [Fact]
        public void Retorno_do_lote_recusado_pelo_EDIWS_conta_a_tentativa_e_no_limite_o_lote_nao_e_mais_consultado()
        {
            // Empresa 2 has an empty key, so the stub rejects every return query for this lot.
            Lote(2, "SP", 6, 800007, 2, "800007");

            Executar(() => Inteiro("qtdtentativatransmissao FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800007") == 3, "processarRetornoEnvioLote");

            // Attempts go from 0 to 3 with one warning for each rejection, three in all, and then
            // a single limit message is written.
            Assert.Equal(3, Contar("logservico WHERE codigoservico = 5 AND tipolog = 3 AND rotina LIKE '%.processarRetornoEnvioLote' AND mensagem LIKE '%800007)%inválida para o grupo 800, empresa 2.'"));
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 3 AND mensagem = 'Lote 800007 atingiu o limite de 3 tentativas e não será mais processado.'"));
        }

        [Fact]
        public void MDFe_com_anterior_em_aberto_do_mesmo_veiculo_e_percurso_fica_retido_com_a_mensagem()
        {
            // The unit has encerrarsetiveranterioremaberto = 1 for tipodocumento 142. This makes
            // the service look for earlier manifests that were not closed.
            Banco.Executar("INSERT INTO unidade_parametro (grupo, empresa, filial, unidade, tipodocumento, emitirdocumentoeletronico, contingenciadocumentoeletronico, utilizarseriedistinta, diferenciadornumeropadrao, encerrarsetiveranterioremaberto, imprimirafretamentoaposdocumento) " +
                "VALUES (800, 1, 1, 1, 142, 1, 0, 0, 1, 1, 0)");
            // Manifest 4001 belongs to lot 800004. Manifest 4000 has the same vehicle ABC1234 and
            // the same SP to RJ route, is one day older, and has situacaomdfe 3 and
            // encerrarautomaticamente 4.
            Banco.Executar("INSERT INTO manifestoeletronico (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, tipodocumento, tipodocumentoorigem, numerolotemdfe, chaveacessomdfe, veiculo, tipoemitentemdfe, paiscarregamento, ufcarregamento, paisdescarregamento, ufdescarregamento, situacaomdfe, encerrarautomaticamente, dtinc) VALUES " +
                "(800, 1, 1, 1, 1, 1, 4001, 142, 23, 800004, 'MDFE4001', 'ABC1234', 1, 1058, 'SP', 1058, 'RJ', 1, 0, now()), " +
                "(800, 1, 1, 1, 1, 1, 4000, 142, 23, 799999, 'MDFE4000', 'ABC1234', 1, 1058, 'SP', 1058, 'RJ', 3, 4, now() - interval '1 day')");
            Lote(1, "SP", 142, 800004, 1, "NULL");

            Executar(() => Contar("gerardocumentoautomatico_log WHERE grupo = 800 AND numero = 800004") > 0, "processarLote");

            // The lot is held back: it stays in situacao 1 with no receipt, while manifest 4000
            // gets encerrarautomaticamente 1 and the reason is logged for the lot.
            Assert.Equal(1, Contar("documentoeletronicolote WHERE grupo = 800 AND numerolote = 800004 AND situacao = 1 AND numeroreciboentrega IS NULL"));
            Assert.Equal(1, Inteiro("encerrarautomaticamente FROM manifestoeletronico WHERE grupo = 800 AND numero = 4000"));
            Assert.True(Contar("gerardocumentoautomatico_log WHERE grupo = 800 AND numero = 800004 AND tipolog = 3 AND mensagem LIKE 'Existe MDF-e não encerrado com mesmo veículo%Manifesto eletrônico 4000 chave de acesso MDFE4000 não foi encerrado, documento encaminhado para ser efetuado o encerramento automático.'") > 0);
        }

        [Fact]
        public void Empresa_sem_configuracao_nao_envia_o_lote_e_chave_recusada_pelo_EDIWS_conta_a_tentativa()
        {
            // Empresa 4 has no empresa_configuracao row, and empresa 2 has an empty key.
            Lote(4, "SP", 6, 800005, 1, "NULL");
            Lote(2, "SP", 6, 800015, 1, "NULL");

            Executar(() => Inteiro("qtdtentativatransmissao FROM documentoeletronicolote WHERE grupo = 800 AND numerolote = 800015") > 0
                && Contar("logservico WHERE codigoservico = 5 AND mensagem = 'Grupo: 800, Empresa: 4 não possui configuração definida.'") > 0, "processarLote");

            // The empresa 4 lot is not sent and its attempt count stays 0. Only the empresa 2 lot,
            // which the stub rejected, counts an attempt.
            Assert.Equal(1, Contar("documentoeletronicolote WHERE grupo = 800 AND numerolote = 800005 AND situacao = 1 AND numeroreciboentrega IS NULL AND qtdtentativatransmissao = 0"));
            Assert.Equal(1, Contar("documentoeletronicolote WHERE grupo = 800 AND numerolote = 800015 AND situacao = 1 AND numeroreciboentrega IS NULL"));
            Assert.True(Contar("logservico WHERE codigoservico = 5 AND tipolog = 2 AND rotina LIKE '%.processarLote' AND mensagem LIKE '%800015)%Chave de acesso do webservice inválida para o grupo 800, empresa 2.'") > 0);
            Assert.True(Contar("gerardocumentoautomatico_log WHERE grupo = 800 AND empresa = 2 AND numero = 800015 AND tipolog = 2") > 0);
        }

        [Fact]
        public void Documento_aguardando_e_sincronizado_e_o_recusado_conta_a_tentativa()
        {
            // CTE800006A is in a lot that has a receipt, in situacao 3. CTE800016A is in a lot
            // still in situacao 1 with no receipt.
            Lote(1, "SP", 6, 800006, 3, "800006");
            Documento(1, "SP", 6, 800006, "CTE800006A", 2);
            Lote(1, "SP", 6, 800016, 1, "NULL");
            Documento(1, "SP", 6, 800016, "CTE800016A", 2);

            Executar(() => Inteiro("situacao FROM documentoeletronicolote_documento WHERE chaveacesso = 'CTE800006A'") == 3
                && Inteiro("qtdtentativatransmissao FROM documentoeletronicolote_documento WHERE chaveacesso = 'CTE800016A'") > 0, "SincronizarLoteDocumento");

            Assert.Equal("100 - Autorizado o uso, protocolo 800006001", Banco.Escalar<string>("SELECT descricaostatusresposta FROM documentoeletronicolote_documento WHERE chaveacesso = 'CTE800006A'"));
            // The document in the lot without a receipt keeps situacao 2 and gets a warning. Its
            // lot stays in situacao 1.
            Assert.Equal(2, Inteiro("situacao FROM documentoeletronicolote_documento WHERE chaveacesso = 'CTE800016A'"));
            Assert.True(Contar("logservico WHERE codigoservico = 5 AND tipolog = 2 AND rotina LIKE '%.SincronizarLoteDocumento' AND mensagem LIKE '%CTE800016A)%Documento CTE800016A não transmitido: o lote 800016 não tem recibo.'") > 0);
            Assert.Equal(0, Contar("documentoeletronicolote WHERE grupo = 800 AND numerolote = 800016 AND situacao <> 1"));
        }

        [Fact]
        public void XML_da_chave_baixado_fica_armazenado_e_chave_invalida_e_recusada_tambem_pelo_SIM()
        {
            // The stub returns the XML for the first key and rejects the second. Both keys are
            // used as plain strings in the inserts and assertions.
            const string chave = "35240112345678000195550010000001231123456781", invalida = "35240112345678000195550010000001231123456782";
            // Gives empresa 1 the configuration read from dratevioi_empresa_configuracao, used for
            // the download.
            Banco.Executar("INSERT INTO dratevioi_empresa_configuracao VALUES (800, 1, 'SIM800')");
            Banco.Executar("INSERT INTO xmldownload (grupo, empresa, filial, chaveacesso, situacao) VALUES (800, 1, 1, '" + chave + "', 1), (800, 1, 1, '" + invalida + "', 1)");

            // The wait ends when no row is left in situacao 1, whether it was downloaded or
            // rejected.
            Executar(() => Contar("xmldownload WHERE grupo = 800 AND situacao = 1") == 0, "DownloadXMLChaveAcesso");

            Assert.Equal(2, Inteiro("situacao FROM xmldownload WHERE chaveacesso = '" + chave + "'"));
            // A downloaded key is stored in xmldocumentoeletronico with tipodocumento 12, the
            // issuer's document number and the XML content.
            Assert.Equal(1, Contar("xmldocumentoeletronico WHERE grupo = 800 AND filial = 1 AND tipodocumento = 12 AND chaveacesso = '" + chave + "' AND cnpjcpfcodigoemissor = '12345678000195' " +
                "AND conteudoxml LIKE '%<infNFe Id=\"NFe" + chave + "\"%<serie>1</serie><nNF>123</nNF>%'"));
            // The rejected key goes to situacao 3 with the service's message, and no XML row is
            // stored for it.
            Assert.Equal(3, Inteiro("situacao FROM xmldownload WHERE chaveacesso = '" + invalida + "'"));
            Assert.Equal("Efetuada consulta mas não foi possível efetuar o download, método \"ConsultaSimNFeCompleta\" paramêtros(800,1,1," + invalida + "): Chave de acesso " + invalida + " inválida.",
                Banco.Escalar<string>("SELECT mensagem FROM xmldownload WHERE chaveacesso = '" + invalida + "'"));
            Assert.Equal(0, Contar("xmldocumentoeletronico WHERE chaveacesso = '" + invalida + "'"));
        }

        [Fact]
        public void Vale_pedagio_pendente_e_transmitido_e_o_que_falha_na_terceira_tentativa_fica_em_erro()
        {
            // Only toll voucher 801 has a valepedagio row. Entry 802 exists only in the queue,
            // with 2 previous attempts.
            Banco.Executar("INSERT INTO valepedagio VALUES (800, 1, 1, 1, 1, 801, 1, 7)");
            Banco.Executar("INSERT INTO gerardocumentoautomatico_valepedagio VALUES (1, 800, 1, 1, 1, 1, 801, 1, 0), (2, 800, 1, 1, 1, 1, 802, 1, 2)");

            Executar(() => Contar("gerardocumentoautomatico_valepedagio WHERE grupo = 800 AND situacao = 1") == 0, "processarValePedagio");

            Assert.Equal(2, Inteiro("situacaointerno FROM valepedagio WHERE grupo = 800 AND numero = 801"));
            Assert.Equal(1, Contar("gerardocumentoautomatico_valepedagio WHERE grupo = 800 AND sequenciadocumento = 801 AND situacao = 2 AND tentativatransmitir = 0"));
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 1 AND rotina LIKE '%.ProcessarValePedagio' AND mensagem = 'Vale pedágio 800/1/1/1/1/801 transmitido.'"));
            // Entry 802 fails once more, reaching 3 attempts, and is marked situacao 3 with a
            // warning in gerardocumentoautomatico_log.
            Assert.Equal(1, Contar("gerardocumentoautomatico_valepedagio WHERE grupo = 800 AND sequenciadocumento = 802 AND situacao = 3 AND tentativatransmitir = 3"));
            Assert.Equal(1, Contar("gerardocumentoautomatico_log WHERE grupo = 800 AND numero = 802 AND tipolog = 2"));
        }

        [Fact]
        public void PEF_marcado_e_cancelado_e_o_recusado_fica_em_erro_com_a_explicacao_do_codigo()
        {
            // Maps the code '2' to the explanation that the rejection message must end with. ON
            // CONFLICT keeps reruns from failing.
            Banco.Executar("INSERT INTO pef_mensagemauxiliar VALUES (800, '2', 'Consulte o contrato na administradora.') ON CONFLICT DO NOTHING");
            // Contract 901 has no cancellation date. Contract 902 already has one, so the stub
            // reports it as already cancelled.
            Banco.Executar("INSERT INTO pagamentoeletronicofrete VALUES (800, 1, 901, 800, 1, 'Cancelado pelo cliente', NULL), (800, 1, 902, 800, 1, 'Cancelado pelo cliente', now())");

            Executar(() => Contar("pagamentoeletronicofrete WHERE grupo = 800 AND cancelarautomaticamente = 1") == 0, "processarCancelamentoPEF");

            Assert.Equal(1, Contar("pagamentoeletronicofrete WHERE grupo = 800 AND sequencia = 901 AND cancelarautomaticamente = 2 AND dtcancelamento IS NOT NULL"));
            // The already cancelled contract ends with cancelarautomaticamente 3, and its log
            // message joins the stub's reason to the text mapped to code '2'.
            Assert.Equal(3, Inteiro("cancelarautomaticamente FROM pagamentoeletronicofrete WHERE grupo = 800 AND sequencia = 902"));
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 3 AND rotina LIKE '%.processarCancelamentoPEF' AND mensagem LIKE '%(800,1,902,Cancelado pelo cliente): _Contrato de frete 902 já cancelado em %._Consulte o contrato na administradora.'"));
        }

        [Fact]
        public void Gerenciamento_de_risco_marcado_e_cancelado_e_o_da_empresa_sem_chave_fica_em_erro()
        {
            // Both requests are marked for cancellation. The second belongs to empresa 2, whose
            // key is empty.
            Banco.Executar("INSERT INTO gerenciamentorisco VALUES (800001, NULL, 1, 'Viagem cancelada', 800, 1, 1, 1), (800002, NULL, 1, 'Viagem cancelada', 800, 2, 1, 1)");

            Executar(() => Contar("gerenciamentorisco WHERE grupodocumentoorigem = 800 AND cancelarautomaticamente = 1") == 0, "processarCancelamentoGerenciamentoRisco");

            Assert.Equal(1, Contar("gerenciamentorisco WHERE sequencia = 800001 AND cancelarautomaticamente = 2 AND dtcancelamento IS NOT NULL"));
            // The empresa 2 request is not sent: it goes to 3 with no cancellation date, and the
            // message names the empty key field.
            Assert.Equal(1, Contar("gerenciamentorisco WHERE sequencia = 800002 AND cancelarautomaticamente = 3 AND dtcancelamento IS NULL"));
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 3 AND rotina LIKE '%.processarCancelamentoGerenciamentoRisco' AND mensagem = 'Campo \"empresa_configuracao.chaveacessowebservicedocumentoeletronico\" não está preenchido grupo: 800, empresa: 2.'"));
        }
        [Fact]
        public void Averbacao_a_emitir_e_a_reprocessar_sao_averbadas()
        {
            // Adds error code '800' to averbacaoseguro_listaerro while the service runs. ON
            // CONFLICT keeps a row left over from an earlier run from failing the insert.
            Banco.Executar("INSERT INTO averbacaoseguro_listaerro VALUES ('800', 1) ON CONFLICT DO NOTHING");
            // One filing is in situacao 1 and the other in situacao 3. Both are expected to end in
            // situacao 2 after a single attempt.
            Averbacao(1, 8101, 1, 8101);
            Averbacao(1, 8102, 3, 8102);

            Executar(() => Contar("averbacaoseguro WHERE grupo = 800 AND situacao = 2") == 2, "processarAverbacaoCTe");
            // The error-list row is removed before the assertions so it does not remain for other
            // tests.
            Banco.Executar("DELETE FROM averbacaoseguro_listaerro WHERE codigoerroadministradora = '800'");

            Assert.Equal(2, Contar("averbacaoseguro WHERE grupo = 800 AND situacao = 2 AND protocolo IS NOT NULL AND qtdtentativatransmissao = 1"));
            // A single ControleExecucaoThreadAverbacao entry with complement 800.1.1 shows that
            // both filings were handled in one run for grupo 800, empresa 1.
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 4 AND rotina = 'ControleExecucaoThreadAverbacao' AND mensagem = 'AverbacaoCTE' AND parametros LIKE 'pComplemento=800.1.1;%'"));
        }

        [Fact]
        public void Averbacao_recusada_pelo_EDIWS_e_registrada_e_conta_a_tentativa()
        {
            // Empresa 2 has an empty key, so the stub rejects the filing.
            Averbacao(2, 8201, 1, 8201);

            Executar(() => Inteiro("qtdtentativatransmissao FROM averbacaoseguro WHERE grupo = 800 AND sequencia = 8201") > 0, "processarAverbacaoCTe");

            // The rejection adds one attempt but leaves the filing in situacao 1, so it can be
            // tried again.
            Assert.Equal(1, Contar("averbacaoseguro WHERE grupo = 800 AND sequencia = 8201 AND situacao = 1 AND qtdtentativatransmissao = 1"));
            Assert.Equal(1, Contar("logservico WHERE codigoservico = 5 AND tipolog = 2 AND rotina LIKE '%Averbacao.AverbarDocumento' AND mensagem LIKE '%Chave de acesso do web service inválida para o grupo 800, empresa 2.%' AND parametros LIKE '%pAdicional8=8201%'"));
        }
    }
}
