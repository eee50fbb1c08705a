/*
 * These tests run ConsultarImportarDocumento, service 4 of gerenciamentoservico_parametro, against
 * an HTTP stub on the port in STUBPORT. The stub reads its accounts and XML files from the folder
 * in STUB_DADOS. Every test uses groups 700 to 799, and the constructor resets those rows, the
 * Unidocs parameters and the stub files before each test. Rodar and Esperar find the service's
 * threads through its private ControleExecucaoThread field and join them, so assertions run only
 * after the work started in the background has finished. Travar and EsperandoTrava hold a row lock
 * and count sessions waiting on it, which shows whether a run started a second import of the same
 * integration. Incluir calls the private IncluirXmlDocumentoEletronico directly to check how
 * single XML documents are recognized and refused.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using Repositorio.DAL.Contexto;
using Repositorio.Services.DraleMexService;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Npgsql;
using Xunit;

namespace Repositorio.Services.Tests
{
    /// <summary>IDEE: Unidocs, documentos emitidos por terceiro, VBLOG e as regras de IncluirXmlDocumentoEletronico (grupos 700..799).</summary>
    public class ConsultarImportarDocumentoTests
    {
        private static readonly string Stub = "http://127.0.0.1:" + Environment.GetEnvironmentVariable("STUBPORT") + "/";
        private static readonly string Dados = Environment.GetEnvironmentVariable("STUB_DADOS");

        public ConsultarImportarDocumentoTests()
        {
            foreach (string tabela in new[] { "xmldocumentoeletronico", "conhecimento", "notafiscalsaida", "averbacaoseguro", "integracaoxmlemitidoterceiro_xml",
                "integracaoxmlemitidoterceiro_documento", "integracaoxmlemitidoterceiro_log", "filial", "empresa_configuracao", "unidade_parametro" })
            {
                Banco.Executar("DELETE FROM " + tabela + " WHERE grupo BETWEEN 700 AND 799");
            }
            // Chave puts six fixed characters before the CNPJ, so characters 7 and 8 are the
            // CNPJ's first two digits. All test CNPJs begin with 70.
            Banco.Executar("DELETE FROM xmlintegracaovblog WHERE substr(chaveacessocte, 7, 2) = '70'");
            Banco.Parametro(4, "UrlHomologWSUnidocsAutenticacao", Stub + "Unidocs/WsAutenticacao.asmx");
            Banco.Parametro(4, "UrlHomologWSUnidocsConsultaDownloadCTe", Stub + "Unidocs/WsConsultaDownloadCTe.asmx");
            Banco.Parametro(4, "EDIWS_RaizUrl", Stub);
            // VBLOG stays off unless a test turns it on, so the other tests only talk to Unidocs.
            Banco.Parametro(4, "HabilitarIntegracaoVBLOG", "false");
            Directory.CreateDirectory(Path.Combine(Dados, "unidocs"));
            // Lines are "cnpj;usuario;senha". The 70100000000202 account has the password "outra",
            // so an integration configured with "errada" is refused.
            File.WriteAllText(Path.Combine(Dados, "unidocs", "contas.txt"), "70100000000101;zal;certa\n70100000000202;zal;outra\n70200000000101;zal;certa\n70600000000101;zal;certa\n70700000000101;zal;certa\n");
            // Only files with the i7_ prefix, the ones these tests write, are removed; other stub
            // data stays.
            foreach (string arquivo in Directory.GetFiles(Path.Combine(Dados, "unidocs"), "i7_*"))
            {
                File.Delete(arquivo);
            }
        }

        /// <summary>
        /// 6 fixed characters + 14-digit CNPJ + 2-digit model + 3-digit series + 9-digit number +
        /// 10 fixed characters = 44. For example, series 1 and number 11 give "001" and
        /// "000000011", and 44 is the length the VBLOG stub's DocSubNFe requires.
        /// </summary>
        private static string Chave(string pCnpj, int pSerie, int pNumero, string pModelo = "57")
        {
            return "352403" + pCnpj + pModelo + pSerie.ToString("000") + pNumero.ToString("000000000") + "1000000010";
        }

        /// <summary>
        /// The Unidocs stub selects files by emit/CNPJ and by the dhEmi prefix, set here to 10:00
        /// on pData. pNFe adds a referenced NF-e key under infCTeNorm/infDoc/infNFe, which the
        /// VBLOG test uses to drive the NF-e download.
        /// </summary>
        private static string CTe(string pChave, string pCnpj, int pSerie, int pNumero, string pData, string pNFe = null)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><cteProc xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"3.00\"><CTe><infCte versao=\"3.00\" Id=\"CTe" + pChave + "\">" +
                "<ide><serie>" + pSerie + "</serie><nCT>" + pNumero + "</nCT><dhEmi>" + pData + "T10:00:00-03:00</dhEmi><toma3><toma>3</toma></toma3></ide><emit><CNPJ>" + pCnpj + "</CNPJ></emit>" +
                "<rem><CNPJ>11111111000111</CNPJ></rem><dest><CNPJ>22222222000122</CNPJ></dest>" + (pNFe == null ? "" : "<infCTeNorm><infDoc><infNFe><chave>" + pNFe + "</chave></infNFe></infDoc></infCTeNorm>") +
                "</infCte></CTe><protCTe versao=\"3.00\"><infProt><chCTe>" + pChave + "</chCTe><nProt>135240000000001</nProt></infProt></protCTe></cteProc>";
        }

        /// <summary>
        /// Passing "" for pProtocolo or pJustificativa drops nProt or xJust from evCancCTe.
        /// retEventoCTe always carries a different nProt (…099) than the default in evCancCTe
        /// (…001), so tests can tell which one the service stored.
        /// </summary>
        private static string Cancelamento(string pChave, string pCnpj, string pData, string pProtocolo = "<nProt>135240000000001</nProt>", string pJustificativa = "<xJust>Erro no valor do frete</xJust>")
        {
            return "<procEventoCTe xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"3.00\"><eventoCTe versao=\"3.00\"><infEvento Id=\"ID110111" + pChave + "01\"><CNPJ>" + pCnpj + "</CNPJ>" +
                "<chCTe>" + pChave + "</chCTe><dhEvento>" + pData + "T15:00:00-03:00</dhEvento><tpEvento>110111</tpEvento><detEvento versaoEvento=\"3.00\"><evCancCTe>" + pProtocolo + pJustificativa +
                "</evCancCTe></detEvento></infEvento></eventoCTe><retEventoCTe versao=\"3.00\"><infEvento><chCTe>" + pChave + "</chCTe><nProt>135240000000099</nProt></infEvento></retEventoCTe></procEventoCTe>";
        }

        private static string NFe(string pChave, string pCnpj, int pNumero)
        {
            return "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe><infNFe versao=\"4.00\" Id=\"NFe" + pChave + "\"><ide><serie>1</serie><nNF>" + pNumero + "</nNF></ide>" +
                "<emit><CNPJ>" + pCnpj + "</CNPJ></emit><dest><CNPJ>33333333000133</CNPJ></dest></infNFe></NFe></nfeProc>";
        }

        /// <summary>
        /// pCaminho is relative to STUB_DADOS; missing folders are created.
        /// </summary>
        private static void Arquivo(string pCaminho, string pConteudo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dados, pCaminho)));
            File.WriteAllText(Path.Combine(Dados, pCaminho), pConteudo);
        }

        /// <summary>
        /// Creates the filial with pCnpj and an active integration row with usuario 'zal' that
        /// queries the single date pData. The stub accepts the pair only if contas.txt has the same
        /// CNPJ and pSenha.
        /// </summary>
        private static void Unidocs(int pId, int pGrupo, int pFilial, string pCnpj, string pSenha, string pData)
        {
            Banco.Executar(String.Format("INSERT INTO filial (grupo, empresa, codigo, cnpj, ativoinativo) VALUES ({0}, 1, {1}, '{2}', 1)", pGrupo, pFilial, pCnpj));
            Banco.Executar(String.Format("INSERT INTO integracaoxmlemitidoterceiro_xml (id, tipointegracao, ativo, ambienteemissao, grupo, empresa, filial, consultardataespecifica, dtdataespecifica, usuario, senha) " +
                "VALUES ({0}, 2, 1, 2, {1}, 1, {2}, 1, '{3}', 'zal', '{4}')", pId, pGrupo, pFilial, pData, pSenha));
        }

        /// <summary>Uma execução do serviço, como a do início, esperando as threads que ela iniciou.</summary>
        private static void Rodar(ConsultarImportarDocumento pServico)
        {
            // Set so each call runs; the test without bNonStop shows that a second run then waits
            // for the one already in progress.
            pServico.bNonStop = true;
            pServico.ExecutarProcedimento();
            Esperar(pServico);
        }

        /// <summary>Espera as threads da lista de controle do serviço (só a da integração pControle, se dada).</summary>
        private static void Esperar(ConsultarImportarDocumento pServico, string pControle = null)
        {
            // Items of the private list expose the properties controle (the integration id as a
            // string) and thrd (the Thread to join).
            var lista = (IEnumerable)typeof(ConsultarImportarDocumento).GetField("ControleExecucaoThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pServico);
            // Joining iterates over a copy, so threads that change the list while we wait do not
            // break the enumeration.
            foreach (object controle in new ArrayList((ICollection)lista))
            {
                if (pControle == null || pControle == (string)controle.GetType().GetProperty("controle").GetValue(controle))
                {
                    ((Thread)controle.GetType().GetProperty("thrd").GetValue(controle)).Join();
                }
            }
        }

        /// <summary>Segura as linhas do select numa transação aberta, como quem as edita no ERP, até o Dispose.</summary>
        private static NpgsqlConnection Travar(string pSelect)
        {
            var con = new NpgsqlConnection(Banco.Conexao);
            con.Open();
            // BEGIN and SELECT … FOR UPDATE go in one command, leaving the transaction and its row
            // locks open on this connection until the caller's using disposes it.
            new NpgsqlCommand("BEGIN; " + pSelect + " FOR UPDATE", con).ExecuteNonQuery();
            return con;
        }

        /// <summary>Quantas sessões esperam uma trava, aguardando até 3 s que sejam pQuantas.</summary>
        private static int EsperandoTrava(int pQuantas)
        {
            int n = 0;
            // At most 30 polls 100 ms apart. The count covers every session in pg_stat_activity
            // waiting on a lock, and the last value is returned even if it never reaches pQuantas.
            for (int i = 0; i < 30 && (n = Contar("pg_stat_activity WHERE wait_event_type = 'Lock'")) < pQuantas; i++)
            {
                Thread.Sleep(100);
            }
            return n;
        }

        private static int Contar(string pSql)
        {
            // pSql supplies the table and its WHERE clause.
            return Banco.Escalar<int>("SELECT count(*) FROM " + pSql);
        }

        private static string Log(string pTexto)
        {
            // The newest message of service 4 containing pTexto. pTexto goes unescaped into LIKE,
            // so % or _ in it act as wildcards.
            return Banco.Escalar<string>("SELECT mensagem FROM logservico WHERE codigoservico = 4 AND mensagem LIKE '%" + pTexto + "%' ORDER BY sequencia DESC LIMIT 1");
        }

        [Fact]
        public void Unidocs_importa_uma_vez_os_CTe_da_data_e_recusa_credencial_errada_e_xml_sem_protocolo()
        {
            // 701 has the right password; 702 is refused because its account's password is
            // "outra".
            Unidocs(701, 701, 1, "70100000000101", "certa", "2024-03-10");
            Unidocs(702, 701, 2, "70100000000202", "errada", "2024-03-10");
            string chave1 = Chave("70100000000101", 1, 11), chave2 = Chave("70100000000101", 1, 12);
            Arquivo("unidocs/i7_701_1.xml", CTe(chave1, "70100000000101", 1, 11, "2024-03-10"));
            Arquivo("unidocs/i7_701_2.xml", CTe(chave2, "70100000000101", 1, 12, "2024-03-10"));
            // Dated 2024-03-09, so the stub, asked for 2024-03-10, does not return it.
            Arquivo("unidocs/i7_701_3.xml", CTe(Chave("70100000000101", 1, 13), "70100000000101", 1, 13, "2024-03-09"));
            // Cancellation of chave1 without nProt: it must be logged and must not cancel anything
            // (no dtcancelamento below).
            Arquivo("unidocs/i7_701_4.xml", Cancelamento(chave1, "70100000000101", "2024-03-10", pProtocolo: ""));
            // Emitted by the CNPJ of integration 702, whose login fails, so no session ever
            // receives this file.
            Arquivo("unidocs/i7_701_5.xml", CTe(Chave("70100000000202", 1, 14), "70100000000202", 1, 14, "2024-03-10"));
            var servico = new ConsultarImportarDocumento();

            Rodar(servico);

            Assert.Equal(2, Contar("xmldocumentoeletronico WHERE grupo = 701 AND filial = 1 AND tipodocumento = 6 AND tipoinclusao = 10 AND emissaoterceiro = 1 AND geradodocumentoidee = 2"));
            Assert.Equal(0, Contar("xmldocumentoeletronico WHERE grupo = 701 AND (filial = 2 OR dtcancelamento IS NOT NULL)"));
            // Only a successful login stores the session id.
            Assert.NotNull(Banco.Escalar<string>("SELECT idsessao FROM integracaoxmlemitidoterceiro_xml WHERE id = 701"));
            Assert.Null(Banco.Escalar<string>("SELECT idsessao FROM integracaoxmlemitidoterceiro_xml WHERE id = 702"));
            Assert.Contains("Usuário ou senha inválidos para o CNPJ 70100000000202", Log("Usuário ou senha inválidos para o CNPJ 70100000000202"));
            Assert.Contains("i7_701_4.xml", Log("Não foi possível obter o número do protocolo do cancelamento"));
            // After a successful run the queried date moves forward one day, from 2024-03-10 to
            // 2024-03-11.
            Assert.Equal(new DateTime(2024, 3, 11), Banco.Escalar<DateTime>("SELECT dtdataespecifica FROM integracaoxmlemitidoterceiro_xml WHERE id = 701"));

            // The date is put back so the same files are fetched again. The count stays 2 and the
            // repeat is logged as already imported.
            Banco.Executar("UPDATE integracaoxmlemitidoterceiro_xml SET dtdataespecifica = '2024-03-10' WHERE id = 701");
            Rodar(servico);

            Assert.Equal(2, Contar("xmldocumentoeletronico WHERE grupo = 701"));
            Assert.NotNull(Log("Xml já importado, chaveacesso: " + chave2));
        }

        [Fact]
        public void CTe_emitido_por_terceiro_vira_conhecimento_da_unidade_da_serie_e_o_cancelamento_o_cancela()
        {
            Unidocs(703, 702, 1, "70200000000101", "certa", "2024-03-12");
            // Unlike group 705 below, this group has an empresa_configuracao row.
            Banco.Executar("INSERT INTO empresa_configuracao VALUES (702, 1, 'chave702', 0)");
            Banco.Executar("INSERT INTO integracaoxmlemitidoterceiro_documento VALUES (7021, 6, 702, 1, 1, 1, 9), (7022, 6, 702, 1, 1, 2, 9), (7023, 12, 702, 1, 1, 1, 9)");
            // Unit 1 uses series 1 with diferenciador 0, and unit 2 uses series 2 with
            // diferenciador 5. A CT-e of series 2 must therefore become a conhecimento of unit 2
            // with diferenciador 5.
            Banco.Executar("INSERT INTO unidade_parametro (grupo, empresa, filial, unidade, tipodocumento, emitirdocumentoeletronico, contingenciadocumentoeletronico, utilizarseriedistinta, seriepadrao, " +
                "diferenciadornumeropadrao, encerrarsetiveranterioremaberto, imprimirafretamentoaposdocumento) VALUES (702, 1, 1, 1, 6, 1, 2, 1, 1, 0, 2, 2), (702, 1, 1, 2, 6, 1, 2, 1, 2, 5, 2, 2)");
            string chave = Chave("70200000000101", 2, 21), chaveNFe = Chave("70200000000101", 1, 22, "55");
            Arquivo("unidocs/i7_702_1.xml", CTe(chave, "70200000000101", 2, 21, "2024-03-12"));
            // An NF-e of the same emitter already stored but still with geradodocumentoidee = 2,
            // expected to become a notafiscalsaida.
            Banco.Executar("INSERT INTO xmldocumentoeletronico (grupo, empresa, filial, sequencia, dtinc, tipodocumento, tipoinclusao, operacao, chaveacesso, cnpjcpfcodigoemissor, versaolayout, conteudoxml, " +
                "emissaoterceiro, geradodocumentoidee, cancelardocumentoidee) VALUES (702, 1, 1, 900, now(), 12, 10, 1, '" + chaveNFe + "', '70200000000101', '4.00', '" + NFe(chaveNFe, "70200000000101", 22) + "', 1, 2, 2)");
            var servico = new ConsultarImportarDocumento();

            Rodar(servico);
            Rodar(servico);

            // The generated CT-e has toma = 3, which in the CT-e layout makes the recipient (dest)
            // the one who pays, so the payer equals the recipient. The 9 matches the last value of
            // the document configuration rows.
            Assert.Equal("11111111000111|22222222000122|22222222000122|3|9", Banco.Escalar<string>("SELECT remetente || '|' || destinatario || '|' || cnpjcpfcodigopagadorfrete || '|' || tipoinclusao || '|' || usuarioemissor " +
                "FROM conhecimento WHERE grupo = 702 AND filial = 1 AND unidade = 2 AND diferenciadornumero = 5 AND serie = 2 AND numero = 21 AND chaveacessocte = '" + chave + "'"));
            Assert.Equal(1, Contar("averbacaoseguro WHERE grupo = 702 AND evento = 1 AND situacao = 2 AND unidadedocumento = 2 AND numerodocumento = 21"));
            Assert.Equal(1, Contar("notafiscalsaida WHERE grupo = 702 AND unidade = 1 AND cnpjcpfcodigoemissor = '70200000000101' AND serie = 1 AND numero = 22 AND chaveacessonfe = '" + chaveNFe + "'"));
            // Both the imported CT-e and the preloaded NF-e must end with geradodocumentoidee = 1.
            Assert.Equal(2, Contar("xmldocumentoeletronico WHERE grupo = 702 AND geradodocumentoidee = 1"));
            Assert.NotNull(Log("Gerado documento com sucesso, Grupo: 702, Empresa: 1, Filial: 1, Unidade: 2, DiferenciadorNumero: 5, Serie: 2, Numero: 21"));

            Arquivo("unidocs/i7_702_2.xml", Cancelamento(chave, "70200000000101", "2024-03-12"));
            // The date is reset so the next run fetches the cancellation event of 2024-03-12.
            Banco.Executar("UPDATE integracaoxmlemitidoterceiro_xml SET dtdataespecifica = '2024-03-12' WHERE id = 703");
            // The NF-e is flagged for cancellation directly, with its own date of 2024-03-13
            // 08:00.
            Banco.Executar("UPDATE xmldocumentoeletronico SET cancelardocumentoidee = 1, dtcancelamento = '2024-03-13 08:00', numeroprotocolocancelamento = 1, motivocancelamento = 'NF-e cancelada', dtalt = now() " +
                "WHERE chaveacesso = '" + chaveNFe + "'");
            Rodar(servico);
            Rodar(servico);

            // The conhecimento takes dhEvento, 15:00 on 2024-03-12, as its cancellation time; the
            // -03:00 offset is not in the expected value.
            Assert.Equal(new DateTime(2024, 3, 12, 15, 0, 0), Banco.Escalar<DateTime>("SELECT dtcancelamento FROM conhecimento WHERE chaveacessocte = '" + chave + "'"));
            Assert.Equal(new DateTime(2024, 3, 13, 8, 0, 0), Banco.Escalar<DateTime>("SELECT dtcancelamento FROM notafiscalsaida WHERE chaveacessonfe = '" + chaveNFe + "'"));
            Assert.Equal(1, Contar("averbacaoseguro WHERE grupo = 702 AND evento = 2 AND numerodocumento = 21"));
            // The issue and the cancellation averbações both reach situacao 2.
            Assert.Equal(2, Contar("averbacaoseguro WHERE grupo = 702 AND situacao = 2 AND numerodocumento = 21"));
            // No document is left flagged as waiting to be cancelled.
            Assert.Equal(0, Contar("xmldocumentoeletronico WHERE grupo = 702 AND cancelardocumentoidee = 1"));
            Assert.NotNull(Log("Cancelado documento com sucesso, Grupo: 702, Empresa: 1, Filial: 1, Unidade: 2, Serie: 2, Numero: 21"));
        }

        [Fact]
        public void Falha_ao_averbar_um_documento_gerado_fica_no_log_da_integracao_e_os_demais_seguem()
        {
            // No empresa_configuracao or unidade_parametro rows for group 705, unlike group 702.
            // The two CT-e rows are already stored and waiting to be generated.
            Banco.Executar("INSERT INTO filial (grupo, empresa, codigo, cnpj, ativoinativo) VALUES (705, 1, 1, '70500000000101', 1)");
            Banco.Executar("INSERT INTO integracaoxmlemitidoterceiro_documento VALUES (7051, 6, 705, 1, 1, 1, 9)");
            for (int numero = 51; numero <= 52; numero++)
            {
                string chave = Chave("70500000000101", 1, numero);
                Banco.Executar("INSERT INTO xmldocumentoeletronico (grupo, empresa, filial, sequencia, dtinc, tipodocumento, tipoinclusao, operacao, chaveacesso, cnpjcpfcodigoemissor, conteudoxml, " +
                    "emissaoterceiro, geradodocumentoidee, cancelardocumentoidee) VALUES (705, 1, 1, " + numero + ", now(), 6, 10, 1, '" + chave + "', '70500000000101', '" + CTe(chave, "70500000000101", 1, numero, "2024-03-15") + "', 1, 2, 2)");
            }

            Rodar(new ConsultarImportarDocumento());

            Assert.Equal(2, Contar("conhecimento WHERE grupo = 705 AND numero IN (51, 52)"));
            // One error per document, logged with a null unidade, while both conhecimentos are
            // still created.
            Assert.Equal(2, Contar("integracaoxmlemitidoterceiro_log WHERE grupo = 705 AND unidade IS NULL AND mensagem LIKE 'Ocorreu um erro ao gerar o documento CONHECIMENTO%'"));
        }

        [Fact]
        public void Configuracao_de_filial_inexistente_e_registrada_e_as_demais_sao_importadas()
        {
            Banco.Executar("INSERT INTO filial (grupo, empresa, codigo, cnpj, ativoinativo) VALUES (706, 1, 1, '70600000000101', 1)");
            Banco.Executar("INSERT INTO empresa_configuracao VALUES (706, 1, 'chave706', 0)");
            // 7069 differs from 7061 only in its fifth value, 9 instead of 1, and there is no
            // filial 9 in group 706.
            Banco.Executar("INSERT INTO integracaoxmlemitidoterceiro_documento VALUES (7069, 6, 706, 1, 9, 1, 9), (7061, 6, 706, 1, 1, 1, 9)");
            string chave = Chave("70600000000101", 1, 61);
            Banco.Executar("INSERT INTO xmldocumentoeletronico (grupo, empresa, filial, sequencia, dtinc, tipodocumento, tipoinclusao, operacao, chaveacesso, cnpjcpfcodigoemissor, conteudoxml, " +
                "emissaoterceiro, geradodocumentoidee, cancelardocumentoidee) VALUES (706, 1, 1, 61, now(), 6, 10, 1, '" + chave + "', '70600000000101', '" + CTe(chave, "70600000000101", 1, 61, "2024-03-15") + "', 1, 2, 2)");

            Rodar(new ConsultarImportarDocumento());

            Assert.NotNull(Log("Processo Abortado! Filial não encontrada."));
            Assert.Equal(1, Contar("conhecimento WHERE grupo = 706 AND numero = 61 AND chaveacessocte = '" + chave + "'"));
        }

        [Fact]
        public void Execucao_sem_bNonStop_espera_a_importacao_em_andamento_em_vez_de_iniciar_outra_igual()
        {
            // Configured with the 706 Unidocs account, but no CT-e file is needed; the test only
            // looks at locks.
            Unidocs(706, 706, 1, "70600000000101", "certa", "2024-03-10");
            var servico = new ConsultarImportarDocumento();
            Thread segunda = new Thread(servico.ExecutarProcedimento);
            using (Travar("SELECT * FROM integracaoxmlemitidoterceiro_xml WHERE id = 706"))
            {
                // Without bNonStop, this first run starts an import thread that blocks on the
                // locked row, and the call itself returns.
                servico.ExecutarProcedimento();
                Assert.Equal(1, EsperandoTrava(1));
                segunda.Start();

                // Waits up to 3 s for a second lock waiter and expects there still to be only one.
                // The run on the other thread waits for the import in progress instead of starting
                // a second one that would also block.
                Assert.Equal(1, EsperandoTrava(2));
            }
            // Once the lock is released, the first import finishes, and only then can the second
            // run end.
            segunda.Join();
            Esperar(servico);
        }

        [Fact]
        public void Integracoes_de_ambientes_diferentes_ao_mesmo_tempo_consultam_cada_uma_o_seu_endereco()
        {
            // Production addresses point at port 1, not at the stub. An integration that wrongly
            // used them could not reach it.
            Banco.Parametro(4, "UrlProducaoWSUnidocsAutenticacao", "http://127.0.0.1:1/Unidocs/WsAutenticacao.asmx");
            Banco.Parametro(4, "UrlProducaoWSUnidocsConsultaDownloadCTe", "http://127.0.0.1:1/Unidocs/WsConsultaDownloadCTe.asmx");
            Unidocs(707, 707, 1, "70700000000101", "certa", "2024-03-10");
            Unidocs(708, 707, 2, "70700000000202", "certa", "2024-03-10");
            // 708 starts inactive and in the other environment, so the first run starts only 707.
            Banco.Executar("UPDATE integracaoxmlemitidoterceiro_xml SET ativo = 2, ambienteemissao = 1 WHERE id = 708");
            string chave = Chave("70700000000101", 1, 71);
            Arquivo("unidocs/i7_707_1.xml", CTe(chave, "70700000000101", 1, 71, "2024-03-10"));
            var servico = new ConsultarImportarDocumento { bNonStop = true };
            using (Travar("SELECT * FROM integracaoxmlemitidoterceiro_xml WHERE id = 707"))
            {
                servico.ExecutarProcedimento();
                Assert.Equal(1, EsperandoTrava(1));
                Banco.Executar("UPDATE integracaoxmlemitidoterceiro_xml SET ativo = 1 WHERE id = 708");
                // 708 is active now: its thread must finish (joined by its controle "708") while
                // 707's thread is still blocked by the lock.
                servico.ExecutarProcedimento();
                Esperar(servico, "708");
            }
            Esperar(servico);

            // 707 still imports the CT-e from the homolog stub after 708 ran with the production
            // addresses.
            Assert.Equal(1, Contar("xmldocumentoeletronico WHERE grupo = 707 AND filial = 1 AND chaveacesso = '" + chave + "'"));
        }

        [Fact]
        public void VBLOG_baixa_os_CTe_por_NSU_marca_o_cancelado_baixa_a_NFe_e_envia_o_CTe_de_subcontratacao()
        {
            Banco.Executar("INSERT INTO filial (grupo, empresa, codigo, cnpj, ativoinativo) VALUES (703, 1, 1, '70300000000101', 1)");
            Banco.Parametro(4, "HabilitarIntegracaoVBLOG", "true");
            Banco.Parametro(4, "AmbienteIntegracaoVBLOG", "homologacao");
            Banco.Parametro(4, "AutenticacaoUsuarioVBLOG", "70300000000101");
            Banco.Parametro(4, "AutenticacaoTokenVBLOG", "token703");
            Banco.Parametro(4, "UrlHomologWSCTeSubcontratacaoVBLOG", Stub + "vblog/DocSub");
            Banco.Parametro(4, "UrlHomologWSCTeCanceladoVBLOG", Stub + "vblog/DocSubCanc");
            Banco.Parametro(4, "UrlHomologWSNFeVBLOG", Stub + "vblog/DocSubNFe");
            Banco.Parametro(4, "UrlHomologWSUploadCTeVBLOG", Stub + "vblog/RecepDocSub");
            // NSU counters live under service 5. Starting at 0 makes the stub return every file.
            Banco.Parametro(5, "UltimaNSUImportadaVBLOG", "0");
            Banco.Parametro(5, "UltimaNSUImportadaVBLOG_CTeCancelado", "0");
            string conta = Path.Combine(Dados, "vblog", "70300000000101");
            if (Directory.Exists(conta))
            {
                Directory.Delete(conta, true);
            }
            Arquivo("vblog/contas.txt", "70300000000101;token703\n");
            string chave1 = Chave("70300000000909", 1, 31), chave2 = Chave("70300000000909", 1, 32), chaveNFe = Chave("70300000000808", 1, 33, "55");
            // cte/5.xml references chaveNFe, which exists in the stub. cte/7.xml references an
            // NF-e number 34 that has no file, so the stub answers 003 for it.
            Arquivo("vblog/70300000000101/cte/5.xml", CTe(chave1, "70300000000909", 1, 31, "2024-03-14", chaveNFe));
            Arquivo("vblog/70300000000101/cte/7.xml", CTe(chave2, "70300000000909", 1, 32, "2024-03-14", Chave("70300000000808", 1, 34, "55")));
            Arquivo("vblog/70300000000101/cancelado/3.xml", Cancelamento(chave2, "70300000000909", "2024-03-14"));
            Arquivo("vblog/70300000000101/nfe/" + chaveNFe + ".xml", NFe(chaveNFe, "70300000000808", 33));
            string chaveSub = Chave("70300000000101", 1, 35);
            // A conhecimento that subcontracts chave1 (chaveacessoctecontratante), whose XML is
            // the CT-e to be sent to RecepDocSub.
            Banco.Executar("INSERT INTO conhecimento (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, tipoinclusao, emissaoeletronica, chaveacessocte, chaveacessoctecontratante) " +
                "VALUES (703, 1, 1, 1, 0, 1, 35, 1, 1, '" + chaveSub + "', '" + chave1 + "')");
            Banco.Executar("INSERT INTO xmldocumentoeletronico (grupo, empresa, filial, sequencia, dtinc, tipodocumento, tipoinclusao, operacao, chaveacesso, cnpjcpfcodigoemissor, conteudoxml, " +
                "emissaoterceiro, geradodocumentoidee, cancelardocumentoidee) VALUES (703, 1, 1, 900, now(), 6, 1, 1, '" + chaveSub + "', '70300000000101', '" + CTe(chaveSub, "70300000000101", 1, 35, "2024-03-14") + "', 2, 2, 2)");

            Rodar(new ConsultarImportarDocumento());

            // Both CT-e files (NSU 5 and 7) are stored with tipoinclusao 13 and emissaoterceiro 2,
            // since their emitter is not the filial.
            Assert.Equal(2, Contar("xmldocumentoeletronico WHERE grupo = 703 AND tipodocumento = 6 AND tipoinclusao = 13 AND emissaoterceiro = 2"));
            // The highest NSU received, 7 (the files were 5 and 7), is saved for the next run; the
            // cancellation counter becomes 3.
            Assert.Equal("7", Banco.Escalar<string>("SELECT valorparametro FROM gerenciamentoservico_parametro WHERE codigoservico = 5 AND nomeparametro = 'UltimaNSUImportadaVBLOG'"));
            Assert.Equal("3", Banco.Escalar<string>("SELECT valorparametro FROM gerenciamentoservico_parametro WHERE codigoservico = 5 AND nomeparametro = 'UltimaNSUImportadaVBLOG_CTeCancelado'"));
            // The VBLOG cancellation stores the retEventoCTe protocol (…099) and the event time
            // 15:00.
            Assert.Equal(1, Contar("xmldocumentoeletronico WHERE chaveacesso = '" + chave2 + "' AND cancelardocumentoidee = 1 AND numeroprotocolocancelamento = 135240000000099 AND dtcancelamento = '2024-03-14 15:00'"));
            Assert.Equal(1, Contar("xmldocumentoeletronico WHERE grupo = 703 AND tipodocumento = 12 AND chaveacesso = '" + chaveNFe + "'"));
            // chave1, whose NF-e was found and which has a subcontracting conhecimento, ends with
            // 2 in both flags. chave2, whose NF-e is missing and which has no conhecimento, keeps
            // 1 in both.
            Assert.Equal("2|2", Banco.Escalar<string>("SELECT enviarctesubcontratacao || '|' || downloadxmlnfe FROM xmlintegracaovblog WHERE chaveacessocte = '" + chave1 + "'"));
            Assert.Equal(1, Contar("xmlintegracaovblog WHERE chaveacessocte = '" + chave2 + "' AND downloadxmlnfe = 1 AND enviarctesubcontratacao = 1"));
            // The stub saved the uploaded CT-e under recebido/<chave>.xml.
            Assert.Contains("CTe" + chaveSub, File.ReadAllText(Path.Combine(conta, "recebido", chaveSub + ".xml")));
            Assert.NotNull(Log("Código retorno webservice NFe: 003"));
        }

        private static string Incluir(string pXml, string pArquivo)
        {
            var xml = new XmlDocument();
            xml.LoadXml(pXml);
            using (var transacao = new Transacao())
            {
                var log = new LogIncluir(enuCodigoServico.IDEEService, "Pelvivio_E", "ServiceIDEE", transacao.getContext());
                // Fixed arguments: group 704, empresa 1, filial 1, the file name used in messages,
                // 10, and five nulls. The result is the access key, or null when the XML is
                // refused.
                return (string)typeof(ConsultarImportarDocumento).GetMethod("IncluirXmlDocumentoEletronico", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(new ConsultarImportarDocumento(), new object[] { transacao, log, 704, 1, 1, xml, pArquivo, 10, null, null, null, null, null });
            }
        }

        [Fact]
        public void IncluirXmlDocumentoEletronico_reconhece_CTe_NFe_e_MDFe_e_registra_o_cancelamento_no_xml_guardado()
        {
            Banco.Executar("INSERT INTO filial (grupo, empresa, codigo, cnpj, ativoinativo) VALUES (704, 1, 1, '70400000000101', 1)");
            string chaveCTe = Chave("70400000000101", 1, 41), chaveNFe = Chave("70400000000808", 1, 42, "55"), chaveMDFe = Chave("70400000000101", 1, 43, "58");

            Assert.Equal(chaveCTe, Incluir(CTe(chaveCTe, "70400000000101", 1, 41, "2024-03-15"), "cte.xml"));
            Assert.Equal(chaveNFe, Incluir(NFe(chaveNFe, "70400000000808", 42), "nfe.xml"));
            Assert.Equal(chaveMDFe, Incluir("<mdfeProc xmlns=\"http://www.portalfiscal.inf.br/mdfe\"><MDFe><infMDFe versao=\"3.00\" Id=\"MDFe" + chaveMDFe + "\"><emit><CNPJ>70400000000101</CNPJ></emit></infMDFe></MDFe></mdfeProc>", "mdfe.xml"));
            // The cancellation event returns the cancelled CT-e's key and adds no row of its own
            // (three rows below).
            Assert.Equal(chaveCTe, Incluir(Cancelamento(chaveCTe, "70400000000101", "2024-03-16"), "evento.xml"));

            // CT-e → 6, NF-e → 12, MDF-e → 142, with the layout version taken from each XML.
            // emissaoterceiro is 1 when the emitter is the filial's CNPJ and 2 for the NF-e of
            // 70400000000808.
            Assert.Equal("6:1:3.00,12:2:4.00,142:1:3.00", Banco.Escalar<string>("SELECT string_agg(tipodocumento || ':' || emissaoterceiro || ':' || versaolayout, ',' ORDER BY tipodocumento) FROM xmldocumentoeletronico WHERE grupo = 704"));
            // Unlike the VBLOG path, this stores the protocol from evCancCTe (…001), the xJust
            // text and the event time on the stored CT-e.
            Assert.Equal("1|135240000000001|Erro no valor do frete|2024-03-16 15:00:00", Banco.Escalar<string>("SELECT cancelardocumentoidee || '|' || numeroprotocolocancelamento || '|' || motivocancelamento || '|' || dtcancelamento " +
                "FROM xmldocumentoeletronico WHERE chaveacesso = '" + chaveCTe + "'"));
        }

        [Fact]
        public void IncluirXmlDocumentoEletronico_guarda_a_NFe_de_emissor_identificado_por_CPF()
        {
            // A 14-character slot padded with zeros keeps the key at 44 characters. The emitter
            // inside the XML is the 11-digit CPF.
            string chave = Chave("00012345678909", 1, 46, "55");

            Assert.Equal(chave, Incluir(NFe(chave, "12345678909", 46).Replace("<emit><CNPJ>12345678909</CNPJ>", "<emit><CPF>12345678909</CPF>"), "nfe-cpf.xml"));

            Assert.Equal(1, Contar("xmldocumentoeletronico WHERE grupo = 704 AND tipodocumento = 12 AND cnpjcpfcodigoemissor = '12345678909' AND chaveacesso = '" + chave + "'"));
        }

        [Theory]
        [InlineData("<cte><outro/></cte>", "Não foi possível obter a tag principal do xml contido no arquivo: recusado.xml")]
        [InlineData("<CTe xmlns=\"http://www.portalfiscal.inf.br/cte\"><infCte versao=\"3.00\" Id=\"\"><emit><CNPJ>70400000000101</CNPJ></emit></infCte></CTe>", "Não foi possível obter a chave de acesso do xml contido no arquivo: recusado.xml")]
        [InlineData("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe versao=\"4.00\" Id=\"NFe35240370400000010155001000000045\"><emit><xNome>Sem documento</xNome></emit></infNFe></NFe>", "Não foi possível obter o cnpj do emissor do xml contido no arquivo: recusado.xml")]
        [InlineData("sem protocolo", "Não foi possível obter o número do protocolo do cancelamento contido no arquivo: recusado.xml")]
        [InlineData("sem justificativa", "Não foi possível obter a justificafiva do cancelamento contido no arquivo: recusado.xml")]
        public void IncluirXmlDocumentoEletronico_recusa_xml_incompleto_com_a_sua_mensagem(string pXml, string pMensagem)
        {
            string chave = Chave("70400000000101", 1, 44);
            string xml = pXml == "sem protocolo" ? Cancelamento(chave, "70400000000101", "2024-03-16", pProtocolo: "")
                : pXml == "sem justificativa" ? Cancelamento(chave, "70400000000101", "2024-03-16", pJustificativa: "") : pXml;
            // Removes messages from earlier cases, so only this case's own message can satisfy the
            // Log check.
            Banco.Executar("DELETE FROM logservico WHERE mensagem LIKE 'Não foi possível obter%recusado.xml%'");

            Assert.Null(Incluir(xml, "recusado.xml"));

            Assert.NotNull(Log(pMensagem));
            // xunit builds a new instance for each case, so the constructor has just emptied group
            // 704. Any row here would come from the refused XML.
            Assert.Equal(0, Contar("xmldocumentoeletronico WHERE grupo = 704"));
        }
    }
}
