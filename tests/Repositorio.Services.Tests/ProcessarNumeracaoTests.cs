/*
 * Runs ProcessarNumeracao against the real database, giving each test its own group number so that
 * rows from different tests never meet. Preparar wipes that group from the listed tables, sets the
 * parameters that Banco.Parametro files under 2 (the same code the log queries filter on) and
 * inserts a branch plus the test's own rows. Executar then starts the service, polls a SQL
 * condition until it holds or 30 seconds pass, stops the service and asserts the condition.
 * Afterwards each test checks the renumbered rows, the electronic lots, the access keys or the log
 * messages.
 */
using System;
using System.Threading;
using Repositorio.Services.PelvivioProcessarNumeracao;
using Xunit;

namespace Repositorio.Services.Tests
{
    /// <summary>ProcessarNumeracao: a troca do número provisório (acima de 1000000) pelo definitivo, como o início a roda.</summary>
    public class ProcessarNumeracaoTests
    {
        /// <summary>
        /// Every table listed must have a grupo column. cadastro is not listed, so its rows are
        /// upserted by key in the tests instead of deleted.
        /// </summary>
        private static readonly string[] aTabelas = { "conhecimento", "notafiscalservico", "notafiscalsaida", "manifesto", "afretamento", "unidade_parametro", "empresa_configuracao",
            "empresa_parametro", "filial", "fatura", "averbacaoseguro", "documentoeletronicolote", "documentoeletronicolote_documento", "gerardocumentoautomatico_log" };

        /// <summary>Linhas do grupo (tipo de inclusão = grupo) e parâmetros do serviço com as rotinas informadas ligadas; "{g}" nos comandos é o grupo.</summary>
        private static void Preparar(int pGrupo, string pRotinas, params string[] pComandos)
        {
            // Leftover renumbered rows from an earlier run would otherwise satisfy the wait
            // condition before the service has done anything.
            foreach (string tabela in aTabelas)
            {
                Banco.Executar("DELETE FROM " + tabela + " WHERE grupo = " + pGrupo);
            }
            // The routine is switched on when its name occurs anywhere in pRotinas, so
            // "Conhecimento,NotaFiscalSaida" turns on two routines. Each TipoInclusao is set to
            // the group number, which matches the tipoinclusao value in the inserted documents,
            // for example 501.
            foreach (string rotina in new[] { "Conhecimento", "NotaFiscalServico", "Manifesto", "NotaFiscalSaida" })
            {
                Banco.Parametro(2, "processar" + rotina, pRotinas.Contains(rotina) ? "true" : "false");
                Banco.Parametro(2, "TipoInclusao" + rotina, pGrupo.ToString());
            }
            Banco.Parametro(2, "EDIWS_RaizUrl", "http://127.0.0.1:" + Environment.GetEnvironmentVariable("STUBPORT") + "/");
            // These three are set on every call, so no value left by an earlier test carries over.
            Banco.Parametro(2, "DiaAnteriorProcessarDocumento", "1");
            Banco.Parametro(2, "TempoPadraoProcessamento", "1");
            Banco.Parametro(2, "TipoIntervaloProcessamento", "2");
            // The single branch 1 matches the empresa 1 and filial 1 of every inserted row. Its
            // CNPJ reappears inside the expected access keys and as the issuer in the outgoing
            // invoice test.
            Banco.Executar(String.Format("INSERT INTO filial (grupo, empresa, codigo, cnpj, uf, ativoinativo) VALUES ({0}, 1, 1, '11222333000181', 'SP', 1)", pGrupo));
            foreach (string comando in pComandos)
            {
                // UnidadeParametro and Manifesto leave a literal "{g}" in their SQL, and it is
                // resolved here.
                Banco.Executar(comando.Replace("{g}", pGrupo.ToString()));
            }
        }

        /// <summary>
        /// Builds the insert for unit 1's parameters for one document type, with the electronic
        /// issue flag given. In String.Format, "{{g}}" comes out as "{g}", so Preparar can still
        /// substitute the group.
        /// </summary>
        private static string UnidadeParametro(int pTipoDocumento, int pEletronico)
        {
            return String.Format("INSERT INTO unidade_parametro (grupo, empresa, filial, unidade, tipodocumento, emitirdocumentoeletronico, contingenciadocumentoeletronico, quantidadedocumentosloteemissaonormal,"
                + " utilizarseriedistinta, diferenciadornumeropadrao, encerrarsetiveranterioremaberto, imprimirafretamentoaposdocumento) VALUES ({{g}}, 1, 1, 1, {0}, {1}, 0, 5, 0, 0, 0, 1)", pTipoDocumento, pEletronico);
        }

        /// <summary>
        /// The manifesto carries the provisional number 1000002 and points to the charter 1000003.
        /// Its tipoinclusao is the group, the same value Preparar stores for the Manifesto routine.
        /// </summary>
        private static string Manifesto(string pProprietario)
        {
            return "INSERT INTO manifesto (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, codigousuario, cnpjcpfcodigoveiculo, pagamentoeletronicofrete, administradorapef,"
                + " filialafretamento, unidadeafretamento, diferenciadornumeroafretamento, numeroafretamento, tipoinclusao) VALUES ({g}, 1, 1, 1, 0, 1, 1000002, 7, '" + pProprietario + "', 1, 1, 1, 1, 0, 1000003, {g})";
        }

        /// <summary>Roda o serviço como o início (ExecutarProcedimento com bNonStop) até a condição SQL valer, e o para como o início.</summary>
        private static void Executar(string pCondicao)
        {
            var servico = new ProcessarNumeracao();
            servico.ExecutarProcedimento();
            DateTime limite = DateTime.Now.AddSeconds(30);
            // Polls every 200 ms, about 150 checks within the 30 second limit, so a service that
            // never gets there ends the wait instead of hanging the test.
            while (!Banco.Escalar<bool>("SELECT " + pCondicao) && DateTime.Now < limite)
            {
                Thread.Sleep(200);
            }
            // The condition is checked again only after the stop, and its text is the failure
            // message, so a timeout reports which condition was never met.
            servico.bNonStop = false;
            servico.ExecutarProcedimento();
            Assert.True(Banco.Escalar<bool>("SELECT " + pCondicao), pCondicao);
        }

        /// <summary>Há no log do documento automático (rotina trocar número) a mensagem para o grupo, com a condição a mais.</summary>
        private static string LogDocumento(int pGrupo, string pMensagem, string pCondicao = "")
        {
            // pMensagem is matched as a substring inside LIKE '%...%'. pCondicao is appended
            // verbatim, so it must begin with " AND".
            return String.Format("EXISTS (SELECT 1 FROM gerardocumentoautomatico_log WHERE grupo = {0} AND codigoservico = 2 AND rotina = 1 AND mensagem LIKE '%{1}%'{2})", pGrupo, pMensagem, pCondicao);
        }

        [Fact]
        public void O_CTe_provisorio_recebe_o_proximo_numero_da_unidade_e_vai_para_o_lote_eletronico()
        {
            // One CT-e already holds number 41 and the other holds the provisional 1000007. The
            // provisional one should take 41 + 1 = 42.
            Preparar(501, "Conhecimento", UnidadeParametro(6, 1),
                "INSERT INTO conhecimento (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, tipoinclusao, emissaoeletronica, codigousuario, usuarioemissor)"
                + " VALUES ({g}, 1, 1, 1, 0, 1, 41, 501, 1, 7, 7), ({g}, 1, 1, 1, 0, 1, 1000007, 501, 1, 7, 7)");

            Executar("EXISTS (SELECT 1 FROM conhecimento WHERE grupo = 501 AND numero = 42)");

            // No number above 1000000 remains, so the provisional row was renumbered in place and
            // not copied.
            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM conhecimento WHERE grupo = 501 AND numero > 1000000"));
            string chave = Banco.Escalar<string>("SELECT chaveacessocte FROM conhecimento WHERE grupo = 501 AND numero = 42");
            Assert.Equal(44, chave.Length);
            Assert.Equal("35", chave.Substring(0, 2));
            // Substring(6, 29) covers characters 7 to 35 of the key. These are the CNPJ (14
            // characters), "57" (2), the series 1 padded to "001" (3), the number 42 padded to
            // "000000042" (9) and "1" (1), which adds up to 29.
            Assert.Equal("11222333000181" + "57" + "001" + "000000042" + "1", chave.Substring(6, 29));
            // The lot is joined to its document by number and key. "SP/6/1/1" packs UF, document
            // type, situation and a count of exactly one linked document.
            Assert.Equal("SP/6/1/1", Banco.Escalar<string>("SELECT l.uf || '/' || l.tipodocumento || '/' || l.situacao || '/' || count(*) FROM documentoeletronicolote l JOIN documentoeletronicolote_documento d"
                + " USING (grupo, empresa, uf, tipodocumento, numerolote) WHERE l.grupo = 501 AND d.numerosequenciadocumento = 42 AND d.chaveacesso = '" + chave + "' GROUP BY l.uf, l.tipodocumento, l.situacao"));
            // The trailing ";" in grupo=501; keeps the parameters of a group such as 5010 from
            // matching.
            Assert.True(Banco.Escalar<bool>("SELECT EXISTS (SELECT 1 FROM logservico WHERE codigoservico = 2 AND rotina LIKE '%.ProcessarConhecimento' AND mensagem LIKE 'Documento rateado%' AND parametros LIKE '%grupo=501;%')"));
        }

        [Fact]
        public void A_nota_fiscal_de_servico_provisoria_recebe_o_proximo_numero_sem_lote_quando_a_unidade_nao_emite_eletronico()
        {
            // The provisional invoice 1000001 is linked to invoice sequence 3 of branch 1 and unit
            // 1, while the existing invoice 7 has no link. The expected number is 8, and the wait
            // condition also demands that the link survive.
            Preparar(502, "NotaFiscalServico", UnidadeParametro(10, 0),
                "INSERT INTO fatura (grupo, empresa, filial, unidade, sequencia, composicao) VALUES ({g}, 1, 1, 1, 3, 1)",
                "INSERT INTO notafiscalservico (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, emissaoeletronica, codigousuario, usuarioemissor, tipoinclusao, filialfatura, unidadefatura, sequenciafatura)"
                + " VALUES ({g}, 1, 1, 1, 0, 1, 7, 0, 7, 7, 502, NULL, NULL, NULL), ({g}, 1, 1, 1, 0, 1, 1000001, 0, 7, 7, 502, 1, 1, 3)");

            Executar("EXISTS (SELECT 1 FROM notafiscalservico WHERE grupo = 502 AND numero = 8 AND sequenciafatura = 3)");

            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM notafiscalservico WHERE grupo = 502 AND numero > 1000000"));
            // The unit was set up with electronic issue 0, so no lot may exist for the group.
            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM documentoeletronicolote WHERE grupo = 502"));
        }

        [Fact]
        public void O_manifesto_averbado_e_conferido_no_PEF_recebe_o_numero_definitivo_e_o_seu_afretamento_tambem()
        {
            // The two unit parameter rows are document types 23 and 24. The owner is upserted with
            // tacequiparado 1, and the charters hold 20 and the provisional 1000003 that the
            // manifesto points to.
            Preparar(503, "Manifesto", UnidadeParametro(23, 0), UnidadeParametro(24, 0),
                "INSERT INTO empresa_configuracao (grupo, empresa, chaveacessowebservicedocumentoeletronico, checarduplicidadenotafiscalentrada) VALUES ({g}, 1, 'CHAVE503', 0)",
                "INSERT INTO empresa_parametro (grupo, empresa, tipodocumento, definicaotacequiparado, buscarmotorista, utilizarcentrocustoedictf, valorutilizaredictf) VALUES ({g}, 1, 133, 3, 0, 0, 0)",
                "INSERT INTO cadastro VALUES ('50300000000191', 1) ON CONFLICT (cnpjcpfcodigo) DO UPDATE SET tacequiparado = 1",
                "INSERT INTO afretamento (grupo, empresa, filial, unidade, diferenciadornumero, numero, codigousuario) VALUES ({g}, 1, 1, 1, 0, 20, 7), ({g}, 1, 1, 1, 0, 1000003, 7)",
                Manifesto("50300000000191"));

            // No definitive manifesto exists, so the first number is 1, and the charter takes 20 +
            // 1 = 21.
            Executar("EXISTS (SELECT 1 FROM manifesto WHERE grupo = 503 AND numero = 1 AND numeroafretamento = 21)");

            // Only 20 and 21 remain, so the charter 1000003 was renumbered in place.
            Assert.Equal("20,21", Banco.Escalar<string>("SELECT string_agg(numero::text, ',' ORDER BY numero) FROM afretamento WHERE grupo = 503"));
            // One insurance record for type 23 with situation 2, the new manifesto number 1 and a
            // single transmission attempt.
            Assert.Equal("23/2/1/1", Banco.Escalar<string>("SELECT tipodocumento || '/' || situacao || '/' || numerodocumento || '/' || qtdtentativatransmissao FROM averbacaoseguro WHERE grupo = 503"));
            // The protocol must end in the record's sequence padded to ten digits.
            Assert.True(Banco.Escalar<bool>("SELECT protocolo LIKE '%' || lpad(sequencia::text, 10, '0') FROM averbacaoseguro WHERE grupo = 503"));
        }

        [Fact]
        public void A_nota_fiscal_de_saida_provisoria_recebe_o_primeiro_numero_do_emissor_e_vai_para_o_lote()
        {
            // The only other issuer holds number 30. The expected 1 shows that numbering counts
            // per issuer, so 30 does not lead to 31.
            Preparar(504, "NotaFiscalSaida", UnidadeParametro(12, 1),
                "INSERT INTO notafiscalsaida (grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero, codigousuario, tipoinclusao)"
                + " VALUES ({g}, 1, 1, 1, '11222333000181', 0, 1, 1000005, 7, 504), ({g}, 1, 1, 1, '99888777000166', 0, 1, 30, 7, 504)");

            Executar("EXISTS (SELECT 1 FROM notafiscalsaida WHERE grupo = 504 AND cnpjcpfcodigoemissor = '11222333000181' AND numero = 1)");

            // Characters 21 to 22 and 26 to 34 of the key give "55" and the number 1 padded to
            // nine digits. The issuer column must be the renumbered invoice's issuer.
            Assert.Equal("55/000000001/11222333000181", Banco.Escalar<string>("SELECT substr(chaveacesso, 21, 2) || '/' || substr(chaveacesso, 26, 9) || '/' || cnpjcpfcodigoemissordocumento"
                + " FROM documentoeletronicolote_documento WHERE grupo = 504 AND tipodocumento = 12 AND numerosequenciadocumento = 1"));
        }

        [Fact]
        public void A_unidade_sem_parametros_recusa_a_troca_com_a_sua_mensagem_e_nada_muda()
        {
            // No UnidadeParametro row is inserted here, so both enabled routines find their unit
            // without parameters.
            Preparar(505, "Conhecimento,NotaFiscalSaida", "INSERT INTO conhecimento (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, tipoinclusao, emissaoeletronica, codigousuario, usuarioemissor)"
                + " VALUES ({g}, 1, 1, 1, 0, 1, 1000007, 505, 1, 7, 7)",
                "INSERT INTO notafiscalsaida (grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero, codigousuario, tipoinclusao) VALUES ({g}, 1, 1, 1, '11222333000181', 0, 1, 1000005, 7, 505)");

            // The service is stopped only once both refusals are logged, one for type 6 from
            // trocarNumeroConhecimento and one for type 12 from trocarNumeroNotaFiscalSaida.
            Executar(LogDocumento(505, "não possui parâmetros da unidade", " AND tipodocumento = 6 AND local LIKE '%.trocarNumeroConhecimento'")
                + " AND " + LogDocumento(505, "não possui parâmetros da unidade", " AND tipodocumento = 12 AND local LIKE '%.trocarNumeroNotaFiscalSaida'"));

            // Both documents keep their provisional numbers, and the next assertion shows that no
            // lot document was written.
            Assert.Equal(1000007, Banco.Escalar<int>("SELECT numero FROM conhecimento WHERE grupo = 505"));
            Assert.Equal(1000005, Banco.Escalar<int>("SELECT numero FROM notafiscalsaida WHERE grupo = 505"));
            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM documentoeletronicolote_documento WHERE grupo = 505"));
        }

        [Fact]
        public void O_rateio_que_falha_desfaz_a_transacao_e_o_conhecimento_guarda_o_numero_provisorio()
        {
            // The CT-e is inserted already cancelled, which is what makes the apportionment step
            // fail.
            Preparar(506, "Conhecimento", UnidadeParametro(6, 1),
                "INSERT INTO conhecimento (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, tipoinclusao, emissaoeletronica, codigousuario, usuarioemissor, dtcancelamento)"
                + " VALUES ({g}, 1, 1, 1, 0, 1, 1000007, 506, 1, 7, 7, now())");

            // The error must be logged with tipolog 3 from ProcessarConhecimento.
            Executar(LogDocumento(506, "Conhecimento cancelado", " AND tipolog = 3 AND local LIKE '%.ProcessarConhecimento'"));

            Assert.Equal(1000007, Banco.Escalar<int>("SELECT numero FROM conhecimento WHERE grupo = 506"));
            // After the failure neither a new number nor a lot is left behind.
            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM documentoeletronicolote WHERE grupo = 506"));
        }

        [Fact]
        public void O_manifesto_cuja_averbacao_falha_guarda_o_numero_provisorio()
        {
            // The web service key is NULL, and no charter rows are inserted for this group.
            Preparar(507, "Manifesto", UnidadeParametro(23, 0),
                "INSERT INTO empresa_configuracao (grupo, empresa, chaveacessowebservicedocumentoeletronico, checarduplicidadenotafiscalentrada) VALUES ({g}, 1, NULL, 0)",
                Manifesto("50700000000191"));

            Executar(LogDocumento(507, "Houve erro no processo de Averbação de seguro"));

            // The more specific invalid-key message must be logged alongside the general averbação
            // error.
            Assert.True(Banco.Escalar<bool>("SELECT " + LogDocumento(507, "Chave de acesso do web service inválida")));
            Assert.Equal(1000002, Banco.Escalar<int>("SELECT numero FROM manifesto WHERE grupo = 507"));
            // The insurance record is still written, with situation 1 and the provisional number
            // 1000002.
            Assert.Equal("1/1000002", Banco.Escalar<string>("SELECT situacao || '/' || numerodocumento FROM averbacaoseguro WHERE grupo = 507"));
        }

        [Fact]
        public void O_manifesto_cujo_proprietario_o_PEF_define_diferente_do_cadastro_guarda_o_numero_provisorio_sem_averbar()
        {
            // Unlike the successful manifesto test, the owner is upserted with tacequiparado 0
            // under the same empresa_parametro setting.
            Preparar(508, "Manifesto", UnidadeParametro(23, 0),
                "INSERT INTO empresa_configuracao (grupo, empresa, chaveacessowebservicedocumentoeletronico, checarduplicidadenotafiscalentrada) VALUES ({g}, 1, 'CHAVE508', 0)",
                "INSERT INTO empresa_parametro (grupo, empresa, tipodocumento, definicaotacequiparado, buscarmotorista, utilizarcentrocustoedictf, valorutilizaredictf) VALUES ({g}, 1, 133, 3, 0, 0, 0)",
                "INSERT INTO cadastro VALUES ('50800000008', 0) ON CONFLICT (cnpjcpfcodigo) DO UPDATE SET tacequiparado = 0",
                Manifesto("50800000008"));

            // The refusal must come from verificaPefTacEquiparado.
            Executar(LogDocumento(508, "Definição de TAC ou equiparado do proprietário", " AND local LIKE '%.verificaPefTacEquiparado'"));

            Assert.Equal(1000002, Banco.Escalar<int>("SELECT numero FROM manifesto WHERE grupo = 508"));
            // Besides keeping 1000002, the manifesto gets no insurance record at all, unlike the
            // failed averbação case.
            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM averbacaoseguro WHERE grupo = 508"));
        }
    }
}
