/*
 * Integration tests for the GerarDocumentoAutomatico service, run against the database through
 * Banco. Each test first calls Limpar to remove the rows it owns, then seeds parameters,
 * registrations, coletas, pedidos, stored XMLs or queue rows through small helpers that build SQL
 * text. Some tests start the service loop with ExecutarProcedimento, poll with Esperar until the
 * work shows up in the tables, and call Parar before asserting. Others skip the loop and call one
 * processing method inside a Transacao, with a LogIncluir and a Pelvivio_Doc built on that
 * transaction's context. Most assertions join several columns into one string so that a single
 * Assert checks many fields at once.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Repositorio.DAL.Contexto;
using Repositorio.Services.GerarDocumentoAutomatico;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Xunit;

namespace Repositorio.Services.Tests
{
    /// <summary>GerarDocumentoAutomatico: manifesto a partir da coleta, nota fiscal de entrada e a sua fila. Grupos 900..999.</summary>
    public class GerarDocumentoAutomaticoTests
    {
        /// <summary>
        /// Service code under which Banco.Parametro stores the settings; Limpar deletes them by the
        /// same code, and one test reads logservico rows filtered by it.
        /// </summary>
        private const int Servico = 6;

        /// <summary>
        /// Runs at the start of every test, so rows left by an earlier or aborted run cannot change
        /// counts or keys.
        /// </summary>
        private static void Limpar()
        {
            // Every row the tests create falls in one of these ranges: groups 900..999, six-digit
            // sequences 900000..999999 for logs and the emission queue, plates starting with GDA9,
            // or pedidos with rotina 5, which Pedido always writes.
            Banco.Executar("DELETE FROM gerenciamentoservico_parametro WHERE codigoservico = 6;" +
                "DELETE FROM gerardocumentoautomatico WHERE grupo BETWEEN 900 AND 999 OR rotina = 5;" +
                "DELETE FROM gerardocumentoautomatico_log WHERE sequenciagerardocumentoautomatico BETWEEN 900000 AND 999999;" +
                "DELETE FROM coleta WHERE grupo BETWEEN 900 AND 999; DELETE FROM manifesto WHERE grupo BETWEEN 900 AND 999;" +
                "DELETE FROM afretamento WHERE grupo BETWEEN 900 AND 999; DELETE FROM veiculo WHERE placa LIKE 'GDA9%';" +
                "DELETE FROM unidade_parametro WHERE grupo BETWEEN 900 AND 999; DELETE FROM pagamentoeletronicofrete WHERE grupo BETWEEN 900 AND 999;" +
                "DELETE FROM manifestacaodestinatario WHERE grupo BETWEEN 900 AND 999; DELETE FROM manifestacaodestinatario_parametro WHERE grupo BETWEEN 900 AND 999;" +
                "DELETE FROM xmldocumentoeletronico WHERE grupo BETWEEN 900 AND 999; DELETE FROM notafiscalentrada WHERE grupo BETWEEN 900 AND 999;" +
                "DELETE FROM xmlemissaonotafiscalentrada WHERE sequencia BETWEEN 900000 AND 999999;");
        }

        /// <summary>
        /// pCondicao must be a SQL boolean expression, because it is prefixed with SELECT and read
        /// back as bool.
        /// </summary>
        private static void Esperar(string pCondicao)
        {
            var relogio = Stopwatch.StartNew();
            // The condition is checked before each sleep, so an outcome that is already in place
            // returns at once without waiting.
            while (!Banco.Escalar<bool>("SELECT " + pCondicao))
            {
                // Fails the test with the condition text after 40 seconds; polling every 200 ms
                // allows about 200 checks before that.
                Assert.True(relogio.Elapsed < TimeSpan.FromSeconds(40), "não aconteceu: " + pCondicao);
                Thread.Sleep(200);
            }
        }

        /// <summary>Como o início ao parar: bNonStop = false e mais uma execução, que retira as threads.</summary>
        private static void Parar(GerarDocumentoAutomatico.GerarDocumentoAutomatico pServico)
        {
            // The flag is cleared before the extra call, so that this call takes the stopping path
            // described above rather than another looping start.
            pServico.bNonStop = false;
            pServico.ExecutarProcedimento();
        }

        /// <summary>
        /// Builds a 44-character access key from a fixed prefix, the number padded to eight digits
        /// and a fixed suffix. For example, Chave(9011) ends in 000090111900000001, so each test
        /// number gives a distinct key.
        /// </summary>
        private static string Chave(int pNumero)
        {
            return "35240511222333000181550030" + pNumero.ToString("D8") + "1900000001";
        }

        private static void XmlNFe(int pGrupo, int pFilial, long pSequencia, string pChave, int pNumero)
        {
            // A number of 0 stores a bare <evento/> with no invoice data; one queue test uses this
            // to make note generation fail. Any other number stores a minimal document whose serie
            // 3, number, emission time and emitter 11222333000181 reappear in the assertions.
            string xml = pNumero == 0 ? "<evento/>" : "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe Id=\"NFe" + pChave + "\"><ide><serie>3</serie><nNF>" + pNumero +
                "</nNF><dhEmi>2024-05-10T10:00:00-03:00</dhEmi></ide><emit><CNPJ>11222333000181</CNPJ></emit></infNFe></NFe></nfeProc>";
            // The XML uses only double quotes, so it fits inside the single-quoted SQL literal
            // without escaping.
            Banco.Executar(String.Format("INSERT INTO xmldocumentoeletronico (grupo, empresa, filial, sequencia, dtinc, tipodocumento, tipoinclusao, operacao, chaveacesso, " +
                "cnpjcpfcodigoemissor, conteudoxml, emissaoterceiro, geradodocumentoidee, cancelardocumentoidee) VALUES ({0}, 1, {1}, {2}, now(), 12, 1, 1, '{3}', '11222333000181', '{4}', 1, 0, 0)",
                pGrupo, pFilial, pSequencia, pChave, xml));
        }

        /// <summary>
        /// The insert is positional, so the argument order follows the table's column order. pDtInc
        /// is inserted as raw SQL, which lets a caller pass an expression such as now() - interval
        /// '3 days'.
        /// </summary>
        private static void Fila(long pSequencia, string pChave, int pSituacaoEmissao, int pSituacaoExcluir, string pDtInc = "now()")
        {
            // The third value, 9, is the one the queue test later finds as codigousuario on the
            // generated note.
            Banco.Executar(String.Format("INSERT INTO xmlemissaonotafiscalentrada VALUES ({0}, '{1}', 9, {4}, {2}, {3}, NULL)", pSequencia, pChave, pSituacaoEmissao, pSituacaoExcluir, pDtInc));
        }

        /// <summary>Parâmetros da unidade para o manifesto (diferenciador 2, série 8), veículo de categoria 3 de um proprietário e o PEF 7 da administradora 12.</summary>
        private static void Cadastros(int pGrupo)
        {
            // The unit parameters (seriepadrao 8, diferenciadornumeropadrao 2) and the PEF row
            // (administradora 7, code 12) are what the first test expects on the manifesto as
            // 2/8/.../7/12. ON CONFLICT lets a rerun keep the existing GDA9 vehicle.
            Banco.Executar(String.Format("INSERT INTO unidade_parametro (grupo, empresa, filial, unidade, tipodocumento, emitirdocumentoeletronico, contingenciadocumentoeletronico, " +
                "utilizarseriedistinta, seriepadrao, diferenciadornumeropadrao, encerrarsetiveranterioremaberto, imprimirafretamentoaposdocumento) VALUES ({0}, 1, 1, 1, 23, 1, 0, 1, 8, 2, 0, 0);" +
                "INSERT INTO pagamentoeletronicofrete VALUES ({0}, 1, 7, 12);" +
                "INSERT INTO veiculo (placa, tipoveiculo, proprietario) VALUES ('GDA9{0}', 3, '90000000000191') ON CONFLICT DO NOTHING", pGrupo));
        }

        /// <summary>
        /// By default the coleta uses the vehicle from Cadastros (GDA9 plus the group), trajeto 14
        /// and administradora 7. A null pPef is written as SQL NULL, and the tests expect no
        /// afretamento in that case.
        /// </summary>
        private static void Coleta(int pGrupo, int pNumero, int? pPef, int pAdministradora = 7, string pVeiculo = null, long? pPedidoAgrupador = null)
        {
            // pPedidoAgrupador fills sequenciagerardocumentoautomatico, which ties the coleta to a
            // grouping pedido rather than to its own number.
            Banco.Executar(String.Format("INSERT INTO coleta (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, veiculo, trajeto, pagamentoeletronicofrete, administradorapef, " +
                "sequenciagerardocumentoautomatico) VALUES ({0}, 1, 1, 1, 0, 1, {1}, '{2}', 14, {3}, {4}, {5})",
                pGrupo, pNumero, pVeiculo ?? "GDA9" + pGrupo, pPef == null ? "NULL" : pPef.ToString(), pAdministradora, pPedidoAgrupador == null ? "NULL" : pPedidoAgrupador.ToString()));
        }

        private static void Pedido(long pSequencia, int pGrupo, int pNumeroColeta, int pAgrupador = 0)
        {
            // The numero column holds the coleta number the pedido refers to. With pAgrupador 1
            // the test passes 0, and its coletas are the ones whose
            // sequenciagerardocumentoautomatico points at this pedido.
            Banco.Executar(String.Format("INSERT INTO gerardocumentoautomatico (sequencia, tipodocumento, grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, agrupador, " +
                "usuariocodigoemissor, rotina) VALUES ({0}, 29, {1}, 1, 1, 1, 0, 1, {2}, {3}, 5, 5)", pSequencia, pGrupo, pNumeroColeta, pAgrupador));
        }

        [Fact]
        public void A_coleta_vira_manifesto_e_o_afretamento_recebe_o_valor_do_vale_pedagio()
        {
            Limpar();
            // Points the service at a local stub whose port comes from the STUBPORT environment
            // variable. This test gives the root without a trailing slash and a later test gives
            // it with one, so both forms are exercised.
            Banco.Parametro(Servico, "EDIWS_RaizUrl", "http://127.0.0.1:" + Environment.GetEnvironmentVariable("STUBPORT"));
            Banco.Parametro(Servico, "HabilitarGerarManifestoColeta", "true");
            Cadastros(900);
            Coleta(900, 11, 1);
            Pedido(900001, 900, 11);

            var servico = new GerarDocumentoAutomatico.GerarDocumentoAutomatico();
            // The loop does its work asynchronously, so the test waits for the vale-pedágio value
            // instead of asserting straight after the call.
            servico.ExecutarProcedimento();
            Esperar("EXISTS (SELECT 1 FROM afretamento WHERE grupo = 900 AND valorvalepedagio IS NOT NULL)");
            Parar(servico);

            // trajeto 14: 5 praças x categoria 3 x 6,40
            Assert.Equal("2/8/90000000000191/14/7/12/96.000000", Banco.Escalar<string>("SELECT concat_ws('/', m.diferenciadornumero, m.serie, m.cnpjcpfcodigoveiculo, m.trajeto, " +
                "m.administradorapef, m.codigoadministradorapef, a.valorvalepedagio) FROM manifesto m JOIN afretamento a ON a.grupo = m.grupo AND a.empresa = m.empresa " +
                "AND a.filial = m.filialafretamento AND a.unidade = m.unidadeafretamento AND a.diferenciadornumero = m.diferenciadornumeroafretamento AND a.numero = m.numeroafretamento " +
                "JOIN coleta c ON c.grupo = m.grupo AND c.numeromanifesto = m.numero AND c.seriemanifesto = m.serie WHERE m.grupo = 900"));
            // For a pedido that completed, the expected situacao is 2; the error test expects 3
            // for one that failed.
            Assert.Equal(2, Banco.Escalar<int>("SELECT situacao FROM gerardocumentoautomatico WHERE sequencia = 900001"));
        }

        [Fact]
        public void A_manifestacao_com_o_XML_da_NFe_guardado_vira_nota_fiscal_de_entrada()
        {
            Limpar();
            // Only this flag is set, so the loop handles the manifestation path and not the
            // manifesto or queue work.
            Banco.Parametro(Servico, "HabilitarNotaFiscalEntrada", "true");
            // The last two parameter values, 4 and 7, reappear on the generated note as unidade
            // and codigousuario.
            Banco.Executar("INSERT INTO manifestacaodestinatario_parametro VALUES (901, 1, 1, 4, 7); INSERT INTO manifestacaodestinatario (grupo, empresa, filial, sequencia, chaveacesso) " +
                "VALUES (901, 1, 1, 1, '" + Chave(9011) + "')");
            XmlNFe(901, 1, 1, Chave(9011), 4567);

            var servico = new GerarDocumentoAutomatico.GerarDocumentoAutomatico();
            servico.ExecutarProcedimento();
            Esperar("EXISTS (SELECT 1 FROM notafiscalentrada WHERE grupo = 901)");
            Parar(servico);

            // Trace of the expected string: filial 1 from the manifestation, unidade 4 and user 7
            // from the parameters, and emitter, serie 3, number 4567 and the XML's clock time
            // 10:00 taken from the stored document.
            Assert.Equal("1/4/11222333000181/0/3/4567/2024-05-10 10:00:00/7", Banco.Escalar<string>("SELECT concat_ws('/', filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, " +
                "serie, numero, dtemissao, codigousuario) FROM notafiscalentrada WHERE grupo = 901 AND chaveacesso = '" + Chave(9011) + "'"));
            // Besides the note itself, the test expects a tipolog 4 service log from
            // ProcessarNotaFiscalEntrada that names the key.
            Assert.True(Banco.Escalar<bool>("SELECT EXISTS (SELECT 1 FROM logservico WHERE codigoservico = 6 AND tipolog = 4 AND rotina LIKE '%.ProcessarNotaFiscalEntrada' " +
                "AND mensagem LIKE '%gerada da chave de acesso " + Chave(9011) + "%')"));
        }

        [Fact]
        public void Filial_sem_parametro_fica_sem_nota_e_a_filial_seguinte_gera_a_sua()
        {
            Limpar();
            // Parameters exist only for filial 2, while both filiais have a manifestation and an
            // XML.
            Banco.Executar("INSERT INTO manifestacaodestinatario_parametro VALUES (906, 1, 2, 4, 7); INSERT INTO manifestacaodestinatario (grupo, empresa, filial, sequencia, chaveacesso) " +
                "VALUES (906, 1, 1, 1, '" + Chave(9061) + "'), (906, 1, 2, 2, '" + Chave(9062) + "')");
            XmlNFe(906, 1, 1, Chave(9061), 4601);
            XmlNFe(906, 2, 2, Chave(9062), 4602);

            var servico = new GerarDocumentoAutomatico.GerarDocumentoAutomatico();
            // The direct call runs inside one Transacao; the log and the parameters are built on
            // the same context before ProcessarNotaFiscalEntrada is called.
            using (var t = new Transacao())
            {
                var plog = new LogIncluir(enuCodigoServico.Pelvivio_Doc, "Pelvivio_Doc", "Teste", t.getContext());
                servico.ParametroSistema = new Pelvivio_Doc("Pelvivio_Doc", "Teste", t.getContext());
                servico.ProcessarNotaFiscalEntrada(906, 1, t, plog);
            }

            // string_agg returns a single 2/4/4602/7 only if exactly one note exists. So the
            // missing parameter for filial 1 produced no note, and filial 2 was still processed.
            Assert.Equal("2/4/4602/7", Banco.Escalar<string>("SELECT string_agg(concat_ws('/', filial, unidade, numero, codigousuario), ' ') FROM notafiscalentrada WHERE grupo = 906"));
        }

        [Fact]
        public void A_fila_emite_a_chave_e_processa_a_exclusao()
        {
            Limpar();
            Banco.Parametro(Servico, "HabilitarFilaNotaFiscalEntrada", "true");
            // Row 902001 waits for emission of a key whose XML is stored at filial 2. Row 902002
            // waits for exclusion of a key that already has a note.
            XmlNFe(902, 2, 1, Chave(9021), 880);
            Fila(902001, Chave(9021), 1, 0);
            Banco.Executar("INSERT INTO notafiscalentrada (grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero, chaveacesso) " +
                "VALUES (902, 1, 1, 1, '11222333000181', 0, 3, 77, '" + Chave(9022) + "')");
            Fila(902002, Chave(9022), 2, 1);

            var servico = new GerarDocumentoAutomatico.GerarDocumentoAutomatico();
            servico.ExecutarProcedimento();
            // Both rows must leave state 1, because the emission and exclusion paths can finish in
            // either order.
            Esperar("(SELECT situacaoemissao <> 1 FROM xmlemissaonotafiscalentrada WHERE sequencia = 902001) AND (SELECT situacaoexcluir <> 1 FROM xmlemissaonotafiscalentrada WHERE sequencia = 902002)");
            Parar(servico);

            Assert.Equal(2, Banco.Escalar<int>("SELECT situacaoemissao FROM xmlemissaonotafiscalentrada WHERE sequencia = 902001"));
            Assert.Equal("2/1/880/9", Banco.Escalar<string>("SELECT concat_ws('/', filial, unidade, numero, codigousuario) FROM notafiscalentrada WHERE chaveacesso = '" + Chave(9021) + "'"));
            // An exclusion that removed its note is expected to end with situacaoexcluir 3, and
            // the next assertion checks that the note is gone.
            Assert.Equal(3, Banco.Escalar<int>("SELECT situacaoexcluir FROM xmlemissaonotafiscalentrada WHERE sequencia = 902002"));
            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM notafiscalentrada WHERE chaveacesso = '" + Chave(9022) + "'"));
        }

        [Fact]
        public void Fila_sem_GEFU_ou_com_XML_invalido_termina_em_3_com_a_mensagem_nota_ja_gerada_em_2_e_exclusao_sem_nota_em_2()
        {
            Limpar();
            // Key 9032 gets both an XML and an existing note, so its emission is expected to
            // report the note as already generated.
            XmlNFe(903, 1, 1, Chave(9032), 501);
            Banco.Executar("INSERT INTO notafiscalentrada (grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero, chaveacesso) " +
                "VALUES (903, 1, 1, 1, '11222333000181', 0, 3, 501, '" + Chave(9032) + "')");
            XmlNFe(903, 1, 2, Chave(9033), 0);
            Fila(903001, Chave(9031), 1, 0);
            Fila(903002, Chave(9032), 1, 0);
            Fila(903003, Chave(9033), 1, 0);
            Fila(903004, Chave(9034), 2, 1);
            // Same key as 903002 but dated three days back; the test expects this row to stay at
            // 1/0 with no message, untouched by the run.
            Fila(903005, Chave(9032), 1, 0, "now() - interval '3 days'");

            var servico = new GerarDocumentoAutomatico.GerarDocumentoAutomatico();
            using (var t = new Transacao())
            {
                var plog = new LogIncluir(enuCodigoServico.Pelvivio_Doc, "Pelvivio_Doc", "Teste", t.getContext());
                servico.ParametroSistema = new Pelvivio_Doc("Pelvivio_Doc", "Teste", t.getContext());
                // Emission runs before exclusion on the same transaction and log, the same order
                // as the two queues are set up above.
                servico.ProcessarNotaFiscalEntradaFilaEmissao(t, plog);
                servico.ProcessarNotaFiscalEntradaFilaEmissaoExclusao(t, plog);
            }

            // coalesce turns a null mensagem into an empty string, which is why an untouched row
            // reads 1/0 followed by a single space.
            string Item(long pSequencia) => Banco.Escalar<string>("SELECT situacaoemissao || '/' || situacaoexcluir || ' ' || coalesce(mensagem, '') FROM xmlemissaonotafiscalentrada WHERE sequencia = " + pSequencia);
            Assert.Equal("3/0 Chave de acesso " + Chave(9031) + " não encontrada: grupo, empresa, filial e unidade não determinados.", Item(903001));
            Assert.Equal("2/0 Nota fiscal de entrada 3/501 de 11222333000181 da chave de acesso " + Chave(9032) + " já gerada.", Item(903002));
            Assert.StartsWith("3/0 null value in column", Item(903003));
            Assert.Equal("2/2 Nota fiscal de entrada da chave de acesso " + Chave(9034) + " não encontrada para exclusão.", Item(903004));
            Assert.Equal("1/0 ", Item(903005));
            // Only the note inserted by the setup remains, so none of the five queue rows created
            // a note for group 903.
            Assert.Equal(1, Banco.Escalar<int>("SELECT count(*) FROM notafiscalentrada WHERE grupo = 903"));
        }

        [Fact]
        public void Erro_da_funcao_do_manifesto_vai_como_Erro_ao_log_do_documento_automatico_e_o_proximo_pedido_segue()
        {
            Limpar();
            Cadastros(904);
            // None of these coletas has a PEF, so no afretamento is expected for group 904.
            Coleta(904, 12, null);
            Coleta(904, 21, null, pPedidoAgrupador: 904003);
            Coleta(904, 22, null, pPedidoAgrupador: 904003);
            // Pedido 904001 points at coleta 99, which does not exist, and it is processed before
            // the valid pedidos.
            Pedido(904001, 904, 99);
            Pedido(904002, 904, 12);
            Pedido(904003, 904, 0, 1);

            var servico = new GerarDocumentoAutomatico.GerarDocumentoAutomatico();
            using (var t = new Transacao())
            {
                var plog = new LogIncluir(enuCodigoServico.Pelvivio_Doc, "Pelvivio_Doc", "Teste", t.getContext());
                servico.ParametroSistema = new Pelvivio_Doc("Pelvivio_Doc", "Teste", t.getContext());
                servico.ProcessarGerarManifestoApartirColeta(t, plog);
            }

            // The expected log entry is tipolog 2 and rotina 5, and its message names the coleta
            // key grupo/empresa/filial/unidade/diferenciador/serie/numero and the pedido.
            Assert.Equal("2 5 true", Banco.Escalar<string>("SELECT tipolog || ' ' || rotina || ' ' || (mensagem LIKE '%Coleta 904/1/1/1/0/1/99 (pedido 904001) não encontrada ou já manifestada.') " +
                "FROM gerardocumentoautomatico_log WHERE sequenciagerardocumentoautomatico = 904001"));
            Assert.Equal(3, Banco.Escalar<int>("SELECT situacao FROM gerardocumentoautomatico WHERE sequencia = 904001"));
            // Both later pedidos still reach 2, which shows the earlier failure did not stop the
            // batch.
            Assert.Equal("2 2", Banco.Escalar<string>("SELECT string_agg(situacao::text, ' ' ORDER BY sequencia) FROM gerardocumentoautomatico WHERE sequencia IN (904002, 904003)"));
            // sem PEF não há afretamento; o pedido agrupador põe as suas duas coletas num só manifesto
            Assert.Equal("12:1 21:2 22:2", Banco.Escalar<string>("SELECT string_agg(c.numero || ':' || (SELECT count(*) FROM manifesto m WHERE m.grupo = 904 AND m.numero <= c.numeromanifesto " +
                "AND m.numeroafretamento IS NULL), ' ' ORDER BY c.numero) FROM coleta c WHERE c.grupo = 904"));
            // Together with the count above (12:1, then 21 and 22 both at 2): coleta 12 got the
            // first manifesto, both grouped coletas share the second, and no afretamento was
            // created.
            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM afretamento WHERE grupo = 904"));
        }

        [Fact]
        public void Recusa_da_administradora_e_administradora_nao_encontrada_vao_como_Erro_e_o_vale_pedagio_fica_vazio()
        {
            Limpar();
            Banco.Parametro(Servico, "EDIWS_RaizUrl", "http://127.0.0.1:" + Environment.GetEnvironmentVariable("STUBPORT") + "/");
            Banco.Parametro(Servico, "HabilitarGerarManifestoColeta", "true");
            Cadastros(905);
            // This vehicle is inserted without tipoveiculo; the expected refusal message reports
            // category 0.
            Banco.Executar("INSERT INTO veiculo (placa, proprietario) VALUES ('GDA9905X', '90000000000191')");
            Coleta(905, 31, 1, pVeiculo: "GDA9905X");
            // Administradora 8 has no pagamentoeletronicofrete row (Cadastros registers only 7),
            // so this coleta is expected to fail the lookup.
            Coleta(905, 32, 1, 8);
            Pedido(905001, 905, 31);
            Pedido(905002, 905, 32);

            var servico = new GerarDocumentoAutomatico.GerarDocumentoAutomatico();
            servico.ExecutarProcedimento();
            // The test waits for one Erro entry (tipolog 2) for each pedido, since both paths end
            // in an error.
            Esperar("(SELECT count(*) = 2 FROM gerardocumentoautomatico_log WHERE sequenciagerardocumentoautomatico IN (905001, 905002) AND tipolog = 2)");
            Parar(servico);

            // The afretamentos are still created for both coletas; only the vale-pedágio value
            // stays empty.
            Assert.Equal(2, Banco.Escalar<int>("SELECT count(*) FROM afretamento WHERE grupo = 905 AND valorvalepedagio IS NULL"));
            Assert.True(Banco.Escalar<bool>("SELECT mensagem LIKE '%administradora: 1, mensagem: Valor do vale pedágio não calculado: categoria do veículo 0 inválida.%' " +
                "FROM gerardocumentoautomatico_log WHERE sequenciagerardocumentoautomatico = 905001"));
            // Ordering by tipolog descending puts the tipolog 3 entry first. Its text is taken
            // after the first newline, and the tipolog 2 entry must mention
            // InvalidOperationException.
            Assert.Equal("3 Administradora do pagamento eletrônico de frete 8 não encontrada.|2 true", Banco.Escalar<string>("SELECT string_agg(tipolog || ' ' || CASE tipolog " +
                "WHEN 3 THEN substring(mensagem FROM position(E'\\n' IN mensagem) + 1) ELSE (mensagem LIKE '%InvalidOperationException%')::text END, '|' ORDER BY tipolog DESC) " +
                "FROM gerardocumentoautomatico_log WHERE sequenciagerardocumentoautomatico = 905002"));
        }
    }
}
