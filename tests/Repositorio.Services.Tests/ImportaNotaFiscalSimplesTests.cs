/*
 * Integration tests for the ImportaNotaFiscalSimples service. Cenario clears every row this class
 * creates in groups 1000..1099, recreates empty origem and destino folders in the temp directory,
 * and seeds a schedule row plus every registration one group needs. Arquivo writes a header line
 * carrying the intercâmbio, followed by fixed-width lines from Linha. Executar builds a fresh
 * service and runs it once, which both imports files and processes pre-notas. Assertions check
 * pre-nota status (2 processed, 3 refused) and error rows, the generated notes, items and contas a
 * pagar, vehicle and tyre counters, and where the file ended up. Tests that reprocess a pre-nota
 * set its status back to 1 first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Repositorio.Services.Tests
{
    /// <summary>
    /// ImportaNotaFiscalSimples: a agenda (ediprogramacao) importa o arquivo CTF em pré-notas e o processamento as transforma
    /// em notas fiscais simples com item e conta a pagar. Cada teste usa o grupo 10xx (agenda = grupo, placa P10xx,
    /// posto F10xx, CTF C10xx) e roda o serviço como o início: ImportaCTF e Importar.
    /// </summary>
    public class ImportaNotaFiscalSimplesTests
    {
        /// <summary>
        /// The fixed emission time used by most lines; the expected dates and marker checks are
        /// derived from it.
        /// </summary>
        private static readonly DateTime Dia = new DateTime(2026, 3, 10, 8, 30, 0);

        private static string Pasta(int pGrupo, string pNome)
        {
            // Each group gets its own folder under the temp path, so tests do not pick up each
            // other's files.
            return Path.Combine(Path.GetTempPath(), "importanota" + pGrupo, pNome);
        }

        /// <summary>Apaga as linhas dos testes desta classe e monta a agenda e os cadastros do grupo, todos completos.</summary>
        private static void Cenario(int pGrupo, int pChecarDuplicidade = 1)
        {
            // Error rows go first, while their pre-notas still exist. The subquery keeps errors
            // that belong to pre-notas outside 1000..1099 and deletes the rest.
            Banco.Executar("DELETE FROM pre_notafiscalsimples_erro WHERE idnota NOT IN (SELECT id FROM pre_notafiscalsimples WHERE grupo NOT BETWEEN 1000 AND 1099); " +
                "DELETE FROM pre_notafiscalsimples_item WHERE grupo BETWEEN 1000 AND 1099; DELETE FROM pre_notafiscalsimples WHERE grupo BETWEEN 1000 AND 1099; " +
                "DELETE FROM notafiscalsimples_item WHERE grupo BETWEEN 1000 AND 1099; DELETE FROM notafiscalsimples WHERE grupo BETWEEN 1000 AND 1099; " +
                "DELETE FROM contapagar WHERE grupo BETWEEN 1000 AND 1099; DELETE FROM ediprogramacao WHERE grupo BETWEEN 1000 AND 1099; " +
                "DELETE FROM ediprogramacao_log WHERE sequencia BETWEEN 1000 AND 1099; DELETE FROM ediprocessado WHERE identificacao LIKE 'T10-%'; " +
                "DELETE FROM unidade_parametro WHERE grupo BETWEEN 1000 AND 1099; DELETE FROM empresa_parametro WHERE grupo BETWEEN 1000 AND 1099; " +
                "DELETE FROM empresa_configuracao WHERE grupo BETWEEN 1000 AND 1099; DELETE FROM cadastro_vinculo_parametrotipodocumento WHERE grupo BETWEEN 1000 AND 1099; " +
                "DELETE FROM cadastro_vinculo_parametro WHERE grupo BETWEEN 1000 AND 1099; DELETE FROM cadastro WHERE cnpjcpfcodigo LIKE 'F10%'; " +
                "DELETE FROM veiculo WHERE placa LIKE 'P10%'; DELETE FROM veiculo_motorista WHERE grupo BETWEEN 1000 AND 1099; DELETE FROM pneu WHERE veiculo LIKE 'P10%'; " +
                "DELETE FROM produto_clifor_fornecedor WHERE grupo BETWEEN 1000 AND 1099; DELETE FROM produto_agrupamento WHERE grupo BETWEEN 1000 AND 1099; " +
                "DELETE FROM planoconta_habilitado_centrocusto WHERE grupo BETWEEN 1000 AND 1099; DELETE FROM notafiscalentrada WHERE grupo BETWEEN 1000 AND 1099");
            // Both folders are deleted and recreated empty, so a file left by an earlier run is
            // not imported again.
            foreach (string pasta in new[] { "origem", "destino" })
            {
                if (Directory.Exists(Pasta(pGrupo, pasta)))
                {
                    Directory.Delete(Pasta(pGrupo, pasta), true);
                }
                Directory.CreateDirectory(Pasta(pGrupo, pasta));
            }
            // The schedule's sequence equals the group, its CTF is C plus the group and its user
            // is 7. The other rows supply the values the assertions look for: diferenciador 5 and
            // condição 8, reduzido1 2100, forma 3, vehicle centro de custo 40 and factory average
            // 2.5, and product 500 mapped to group 5, subgroup 6, reduzido 3100, centro 41 and
            // basepara 7.
            Banco.Executar(String.Format(
                "INSERT INTO ediprogramacao VALUES ({0}, 1, 3, 2000, {0}, 1, 1, 1, 'C{0}', 7, '{1}', NULL, '{2}'); " +
                "INSERT INTO unidade_parametro (grupo, empresa, filial, unidade, tipodocumento, emitirdocumentoeletronico, contingenciadocumentoeletronico, utilizarseriedistinta, " +
                "diferenciadornumeropadrao, encerrarsetiveranterioremaberto, imprimirafretamentoaposdocumento, condicaopagamento) VALUES ({0}, 1, 1, 1, 30, 0, 0, 0, 5, 0, 0, 8); " +
                "INSERT INTO empresa_parametro (grupo, empresa, tipodocumento, definicaotacequiparado, buscarmotorista, utilizarcentrocustoedictf, valorutilizaredictf, reduzido1) " +
                "VALUES ({0}, 1, 30, 0, 1, 2, 1, 2100); " +
                "INSERT INTO empresa_configuracao (grupo, empresa, checarduplicidadenotafiscalentrada) VALUES ({0}, 1, {3}); " +
                "INSERT INTO cadastro_vinculo_parametrotipodocumento (grupo, empresa, cnpjcpfcodigo, tipovinculo, tipodocumento, formapagamento1) VALUES ({0}, 1, 'C{0}', 2, 30, 3); " +
                "INSERT INTO cadastro_vinculo_parametro VALUES ({0}, 1, 'C{0}', 2); INSERT INTO cadastro (cnpjcpfcodigo, tacequiparado) VALUES ('F{0}', 0); " +
                "INSERT INTO veiculo (placa, tipoveiculo, tipofrota, proprietario, filial, empresalocado, filiallocado, unidadelocado, centrocusto, mediaconsumofabrica, cavalo) " +
                "VALUES ('P{0}', 1, 2, 'DONO{0}', 1, 1, 1, 1, 40, 2.5, 'CAV{0}'); " +
                "INSERT INTO veiculo_motorista VALUES ({0}, 1, 'P{0}', 'MOT{0}'); INSERT INTO pneu (codigo, veiculo, marcador) VALUES ('PN{0}', 'P{0}', 100000); " +
                "INSERT INTO produto_clifor_fornecedor (grupo, empresa, cnpjcpfcodigo, produtoorigem, produto) VALUES ({0}, 1, 'C{0}', 1, 500); " +
                "INSERT INTO produto_agrupamento VALUES ({0}, 1, 500, 5, 6, 3100, 41, 7); INSERT INTO planoconta_habilitado_centrocusto VALUES ({0}, 1, 3100, 40)",
                pGrupo, Pasta(pGrupo, "origem"), Pasta(pGrupo, "destino"), pChecarDuplicidade));
        }

        /// <summary>
        /// Builds one fixed-width line: supplier padded to 20, number to 10 digits, emission as
        /// yyyyMMddHHmmss, plate padded to 10, three amounts, a 10-digit marker and a description.
        /// The invariant culture keeps the decimal point whatever the machine's locale. An empty
        /// pFornecedor is not replaced by the default, which lets a test leave the supplier blank.
        /// </summary>
        private static string Linha(int pGrupo, long pNumero, DateTime pEmissao, decimal pMarcador, string pFornecedor = null, string pPlaca = null)
        {
            Func<decimal, string> n = v => v.ToString("00000000.000", CultureInfo.InvariantCulture);
            // The amounts are quantity 50, unit price 5 and total 245. Processing is expected to
            // turn 50 × 5 = 250 into valortotal 250 with valordesconto 5 and valorapagar 245.
            return "200" + (pFornecedor ?? "F" + pGrupo).PadRight(20) + pNumero.ToString("D10") + pEmissao.ToString("yyyyMMddHHmmss") + (pPlaca ?? "P" + pGrupo).PadRight(10)
                + "0001" + n(50) + n(5) + n(245) + pMarcador.ToString("0000000000") + "DIESEL S10";
        }

        private static void Arquivo(int pGrupo, string pNome, string pIntercambio, params string[] pLinhas)
        {
            // WriteAllLines overwrites an existing file, which lets a test rewrite the same name.
            // The header's intercâmbio is the identification later looked up in ediprocessado.
            File.WriteAllLines(Path.Combine(Pasta(pGrupo, "origem"), pNome), new[] { "000" + pIntercambio }.Concat(pLinhas));
        }

        private static void Executar()
        {
            // A new service is created on each call, so no state carries over between runs apart
            // from what is in the database and the folders.
            Program.Executar(Program.CriarServico("ImportaNotaFiscalSimples"));
        }

        private static T Valor<T>(string pSql, params object[] pArgs)
        {
            // Arguments are formatted straight into the SQL, so string placeholders must be quoted
            // inside pSql.
            return Banco.Escalar<T>(String.Format(pSql, pArgs));
        }

        private static long Erros(int pGrupo, long pNumero, string pMensagem)
        {
            // The message is matched as a prefix, and the count shows how many times the same
            // error was recorded.
            return Valor<long>("SELECT count(*) FROM pre_notafiscalsimples_erro e JOIN pre_notafiscalsimples p ON p.id = e.idnota WHERE p.grupo = {0} AND p.numero = {1} AND e.mensagem LIKE '{2}%'",
                pGrupo, pNumero, pMensagem);
        }

        private static int Status(int pGrupo, long pNumero)
        {
            return Valor<int>("SELECT status FROM pre_notafiscalsimples WHERE grupo = {0} AND numero = {1}", pGrupo, pNumero);
        }

        [Fact]
        public void O_arquivo_da_agenda_vira_pre_notas_com_item_e_e_movido_e_o_mesmo_intercambio_depois_e_pulado()
        {
            Cenario(1001);
            Arquivo(1001, "ctf.txt", "T10-1001", Linha(1001, 11, Dia, 100500), Linha(1001, 12, Dia.AddDays(1), 101000));

            Executar();

            Assert.Equal(2L, Valor<long>("SELECT count(*) FROM pre_notafiscalsimples WHERE grupo = 1001 AND fornecedor = 'F1001' AND veiculo = 'P1001' AND motorista = 'MOT1001' " +
                "AND tipodocumento = 30 AND diferenciadorsequencia = 5 AND condicaopagamento = 8 AND formapagamento = 3 AND codigousuario = 7 AND valortotal = 245 AND valorapagar = 245"));
            // The second line was dated Dia plus one day, so its emission is 2026-03-11 08:30 with
            // marker 101000.
            Assert.Equal(101000m, Valor<decimal>("SELECT marcador FROM pre_notafiscalsimples WHERE grupo = 1001 AND numero = 12 AND dtemissao = '2026-03-11 08:30'"));
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM pre_notafiscalsimples_item i JOIN pre_notafiscalsimples p ON p.id = i.idnota WHERE p.numero = 11 AND p.grupo = 1001 " +
                "AND i.sequenciaitem = 1 AND i.produto = 500 AND i.grupoproduto = 5 AND i.subgrupoproduto = 6 AND i.reduzido = 3100 AND i.centrocusto = 40 AND i.basepara = 7 " +
                "AND i.quantidade = 50 AND i.valorunitario = 5 AND i.valortotal = 245 AND i.complementodescricaoproduto = 'DIESEL S10'"));
            Assert.False(File.Exists(Path.Combine(Pasta(1001, "origem"), "ctf.txt")));
            Assert.True(File.Exists(Path.Combine(Pasta(1001, "destino"), "ctf.txt")));
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM ediprocessado WHERE identificacao = 'T10-1001'"));

            // Puts the already imported file back with the same intercâmbio; the second run must
            // skip it, log that it was already imported, and still take it out of origem.
            File.Copy(Path.Combine(Pasta(1001, "destino"), "ctf.txt"), Path.Combine(Pasta(1001, "origem"), "ctf.txt"));
            Executar();

            Assert.Equal(2L, Valor<long>("SELECT count(*) FROM pre_notafiscalsimples WHERE grupo = 1001"));
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM ediprogramacao_log WHERE sequencia = 1001 AND mensagem = 'Arquivo: ctf.txt já importado'"));
            Assert.False(File.Exists(Path.Combine(Pasta(1001, "origem"), "ctf.txt")));
        }

        [Fact]
        public void A_pre_nota_vira_nota_fiscal_simples_com_item_e_conta_a_pagar_e_fica_processada()
        {
            Cenario(1002);
            // An earlier note with sequence 1 and marker 100000 makes the new note sequence 2 and
            // gives the mileage base for the checks below.
            Banco.Executar("INSERT INTO notafiscalsimples (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia, veiculo, dtemissao, marcador) " +
                "VALUES (1002, 1, 1, 1, 5, 1, 'P1002', '2026-03-01', 100000)");
            Arquivo(1002, "ctf.txt", "T10-1002", Linha(1002, 21, Dia, 100500));

            Executar();

            Assert.Equal(2, Status(1002, 21));
            Assert.Equal(1, Valor<int>("SELECT semaforo FROM pre_notafiscalsimples WHERE grupo = 1002"));
            Assert.Equal(2, Valor<int>("SELECT sequencia FROM pre_notafiscalsimples WHERE grupo = 1002"));
            // Worked values: kmpercorrido 100500 − 100000 = 500, mediaconsumo 500 / 50 = 10, and
            // percentualmediafabrica 10 / 2.5 × 100 = 400.
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM notafiscalsimples WHERE (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia) = (1002, 1, 1, 1, 5, 2) " +
                "AND tipodocumento = 30 AND fornecedor = 'F1002' AND numero = 21 AND dtemissao = '2026-03-10' AND veiculo = 'P1002' AND cavalo = 'CAV1002' AND motorista = 'MOT1002' " +
                "AND marcador = 100500 AND kmpercorrido = 500 AND mediaconsumo = 10 AND percentualmediafabrica = 400 AND valortotal = 250 AND valordesconto = 5 AND valorapagar = 245"));
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM notafiscalsimples_item WHERE (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia, sequenciaitem) = (1002, 1, 1, 1, 5, 2, 1) " +
                "AND produto = 500 AND reduzido = 3100 AND centrocusto = 40 AND quantidade = 50 AND valorunitario = 5 AND valortotal = 250 AND valordesconto = 0"));
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM contapagar WHERE (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia) = (1002, 1, 1, 1, 5, 2) " +
                "AND fornecedor = 'F1002' AND numero = 21 AND valor = 245 AND reduzido = 2100 AND formapagamento = 3 AND condicaopagamento = 8"));
            // The vehicle's odometer takes the new marker, and the tyre, mounted at 100000, gains
            // the same 500 km.
            Assert.Equal(100500m, Valor<decimal>("SELECT hodometro FROM veiculo WHERE placa = 'P1002'"));
            Assert.Equal(500m, Valor<decimal>("SELECT kmrodado FROM pneu WHERE codigo = 'PN1002'"));
            Assert.Equal(0L, Valor<long>("SELECT count(*) FROM pre_notafiscalsimples_erro e JOIN pre_notafiscalsimples p ON p.id = e.idnota WHERE p.grupo = 1002"));
        }

        [Fact]
        public void Sem_parametros_da_unidade_e_da_empresa_a_pre_nota_fica_com_status_3_e_os_erros()
        {
            Cenario(1003);
            // Both parameter rows are removed, so processing is expected to record one error for
            // each.
            Banco.Executar("DELETE FROM unidade_parametro WHERE grupo = 1003; DELETE FROM empresa_parametro WHERE grupo = 1003");
            Arquivo(1003, "ctf.txt", "T10-1003", Linha(1003, 31, Dia, 100500));

            Executar();

            Assert.Equal(3, Status(1003, 31));
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM pre_notafiscalsimples_erro WHERE mensagem = 'Parametros da unidade não definido para a GEFU: 1003/1/1/1'"));
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM pre_notafiscalsimples_erro WHERE mensagem = 'Parametros da empresa não informados para o GE: 1003/1'"));
            Assert.Equal(0L, Valor<long>("SELECT count(*) FROM notafiscalsimples WHERE grupo = 1003"));
        }

        [Fact]
        public void Nota_ja_lancada_como_nota_fiscal_de_entrada_e_recusada_pelo_numero_e_data_ou_so_pelo_numero()
        {
            // Duplicate-check mode 2 is in force for the first file.
            Cenario(1004, 2);
            // Note 41 exists on the same day as the line (2026-03-10). Note 42 exists with a
            // different date from its line, 03-01 against 03-11, and note 43 is for the second
            // part.
            Banco.Executar("INSERT INTO notafiscalentrada (grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero, dtemissao) VALUES " +
                "(1004, 1, 1, 1, 'F1004', 0, 1, 41, '2026-03-10 17:00'), (1004, 1, 1, 1, 'F1004', 0, 1, 42, '2026-03-01'), (1004, 1, 1, 1, 'F1004', 0, 1, 43, '2026-03-01')");
            Arquivo(1004, "a.txt", "T10-1004-A", Linha(1004, 41, Dia, 100500), Linha(1004, 42, Dia.AddDays(1), 101000));

            Executar();

            Assert.Equal(3, Status(1004, 41));
            Assert.Equal(1L, Erros(1004, 41, "Nota fiscal de entrada simplificada do Fornecedor: F1004 e Número: 41 já cadastrada em nota fiscal de entrada normal."));
            // Same number but a different date is accepted under mode 2.
            Assert.Equal(2, Status(1004, 42));

            // Under mode 3, note 43 is refused although its date, 03-12, differs from the stored
            // 03-01, so only the number is compared.
            Banco.Executar("UPDATE empresa_configuracao SET checarduplicidadenotafiscalentrada = 3 WHERE grupo = 1004");
            Arquivo(1004, "b.txt", "T10-1004-B", Linha(1004, 43, Dia.AddDays(2), 101500));
            Executar();

            Assert.Equal(3, Status(1004, 43));
            Assert.Equal(1L, Erros(1004, 43, "Nota fiscal de entrada simplificada do Fornecedor: F1004 e Número: 43 já cadastrada"));
        }

        [Fact]
        public void Fornecedor_ou_veiculo_nao_cadastrados_recusam_so_a_sua_linha()
        {
            Cenario(1005);
            Arquivo(1005, "ctf.txt", "T10-1005", Linha(1005, 51, Dia, 100500, "F1005X"), Linha(1005, 52, Dia, 100500, null, "P1005X"), Linha(1005, 53, Dia, 100500));

            Executar();

            Assert.Equal(3, Status(1005, 51));
            Assert.Equal(1L, Erros(1005, 51, "Fornecedor: F1005X não cadastrado"));
            Assert.Equal(3, Status(1005, 52));
            Assert.Equal(1L, Erros(1005, 52, "Veículo não cadastrado."));
            // The valid line is still processed, so each refusal affects only its own line.
            Assert.Equal(2, Status(1005, 53));
        }

        [Fact]
        public void Pre_nota_sem_motorista_nao_e_processada_e_guarda_o_erro_ate_ser_corrigida()
        {
            Cenario(1006);
            Banco.Executar("DELETE FROM veiculo_motorista WHERE grupo = 1006");
            Arquivo(1006, "ctf.txt", "T10-1006", Linha(1006, 61, Dia, 100500));

            Executar();
            // Status 1 makes the pre-nota eligible again; the second run records the same error a
            // second time instead of replacing it.
            Banco.Executar("UPDATE pre_notafiscalsimples SET status = 1 WHERE grupo = 1006");
            Executar();

            Assert.Equal(3, Status(1006, 61));
            Assert.Equal(2L, Erros(1006, 61, "Motorista não definido."));
            Assert.Equal(0L, Valor<long>("SELECT count(*) FROM notafiscalsimples WHERE grupo = 1006"));

            // After the driver is supplied, the next run processes the pre-nota and clears its
            // accumulated error rows.
            Banco.Executar("UPDATE pre_notafiscalsimples SET status = 1, motorista = 'MOT1006' WHERE grupo = 1006");
            Executar();

            Assert.Equal(2, Status(1006, 61));
            Assert.Equal(0L, Valor<long>("SELECT count(*) FROM pre_notafiscalsimples_erro e JOIN pre_notafiscalsimples p ON p.id = e.idnota WHERE p.grupo = 1006"));
        }

        [Fact]
        public void Marcador_maior_que_o_de_uma_nota_posterior_grava_o_erro_e_desfaz_as_duas_transacoes()
        {
            Cenario(1007);
            // The later note, from 2026-03-15, has marker 100200, lower than the line's 100500 at
            // 2026-03-10, so the new marker would exceed a later reading.
            Banco.Executar("INSERT INTO notafiscalsimples (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia, veiculo, numero, dtemissao, marcador) " +
                "VALUES (1007, 1, 1, 1, 5, 1, 'P1007', 70, '2026-03-15', 100200)");
            Arquivo(1007, "ctf.txt", "T10-1007", Linha(1007, 71, Dia, 100500));

            Executar();

            Assert.Equal(3, Status(1007, 71));
            Assert.Equal(1L, Erros(1007, 71, "Marcador 100500 maior que o marcador 100200 da nota fiscal simples 70 de 15/03/2026, posterior a esta."));
            // Only the pre-existing note remains: no item, conta a pagar or tyre mileage survives,
            // and the pre-nota's semaforo returns to 0.
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM notafiscalsimples WHERE grupo = 1007"));
            Assert.Equal(0L, Valor<long>("SELECT count(*) FROM notafiscalsimples_item WHERE grupo = 1007"));
            Assert.Equal(0L, Valor<long>("SELECT count(*) FROM contapagar WHERE grupo = 1007"));
            Assert.Equal(0m, Valor<decimal>("SELECT kmrodado FROM pneu WHERE codigo = 'PN1007'"));
            Assert.Equal(0, Valor<int>("SELECT semaforo FROM pre_notafiscalsimples WHERE grupo = 1007"));
        }

        [Fact]
        public void Contabilidade_bloqueada_ou_marcador_menor_que_o_anterior_recusam_a_nota()
        {
            Cenario(1008);
            // The accounting block runs up to today, and a previous note carries marker 200000,
            // higher than the line's 100500.
            Banco.Executar("UPDATE empresa_configuracao SET dtbloqueiocontabilidade = current_date WHERE grupo = 1008; " +
                "INSERT INTO notafiscalsimples (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia, veiculo, dtemissao, marcador) " +
                "VALUES (1008, 1, 1, 1, 5, 1, 'P1008', '2026-03-01', 200000)");
            Arquivo(1008, "ctf.txt", "T10-1008", Linha(1008, 81, Dia, 100500));

            Executar();

            Assert.Equal(3, Status(1008, 81));
            // The expected message carries today's date as dd/MM/yyyy, matching current_date in
            // the update above.
            Assert.Equal(1L, Erros(1008, 81, "Contabilidade bloqueada até " + DateTime.Today.ToString("dd/MM/yyyy")));

            // Moving the block to yesterday removes the first refusal, so the second run reaches
            // the marker check.
            Banco.Executar("UPDATE empresa_configuracao SET dtbloqueiocontabilidade = current_date - 1 WHERE grupo = 1008; UPDATE pre_notafiscalsimples SET status = 1 WHERE grupo = 1008");
            Executar();

            Assert.Equal(3, Status(1008, 81));
            Assert.Equal(1L, Erros(1008, 81, "Marcador 100500 do veículo P1008 menor que o marcador anterior 200000."));
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM notafiscalsimples WHERE grupo = 1008"));
        }

        [Fact]
        public void As_voltas_do_servico_devolvem_as_conexoes_e_o_numero_de_conexoes_no_banco_nao_cresce()
        {
            Cenario(1009);
            // Adds five more schedules, 1010..1014, on the same folders, so each run has several
            // schedules to go through.
            Banco.Executar(String.Format("INSERT INTO ediprogramacao SELECT g, 1, 3, 2000, g, 1, 1, 1, 'C1009', 7, '{0}', NULL, '{1}' FROM generate_series(1010, 1014) g",
                Pasta(1009, "origem"), Pasta(1009, "destino")));
            // The same service object is reused for every run, unlike Executar.
            object servico = Program.CriarServico("ImportaNotaFiscalSimples");
            Program.Executar(servico);
            // The baseline is taken after a first run, so connections opened and pooled by that
            // run are already counted.
            long conexoes = Valor<long>("SELECT count(*) FROM pg_stat_activity WHERE datname = current_database()");

            for (int i = 0; i < 3; i++)
            {
                Program.Executar(servico);
            }

            // Three more runs must not push the database's connection count above the baseline.
            Assert.InRange(Valor<long>("SELECT count(*) FROM pg_stat_activity WHERE datname = current_database()"), 1, conexoes);
        }

        [Fact]
        public void Arquivo_com_linha_invalida_fica_fechado_na_origem_sem_intercambio_registrado_e_e_importado_depois_de_corrigido()
        {
            Cenario(1020);
            string origem = Path.Combine(Pasta(1020, "origem"), "ctf.txt");
            Arquivo(1020, "ctf.txt", "T10-1020", Linha(1020, 201, Dia, 100500), Linha(1020, 202, Dia, 101000).Replace(Dia.ToString("yyyyMMdd"), "20261310"));

            Executar();

            Assert.True(File.Exists(origem));
            Assert.Equal(0L, Valor<long>("SELECT count(*) FROM ediprocessado WHERE identificacao = 'T10-1020'"));
            Assert.Equal(1L, Valor<long>("SELECT count(*) FROM logservico WHERE rotina LIKE '%.executeImport' AND excecao LIKE 'System.FormatException%'"));
            // Opening with FileShare.None throws if any handle on the file is still open, so this
            // checks that the failed import released it.
            using (File.Open(origem, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }

            // Rewriting the same file with a valid date lets the next run import both lines and
            // move the file.
            Arquivo(1020, "ctf.txt", "T10-1020", Linha(1020, 201, Dia, 100500), Linha(1020, 202, Dia.AddDays(1), 101000));
            Executar();

            Assert.Equal(2L, Valor<long>("SELECT count(*) FROM pre_notafiscalsimples WHERE grupo = 1020"));
            Assert.False(File.Exists(origem));
        }

        [Fact]
        public void Sem_fornecedor_no_arquivo_o_pedagio_fica_com_o_veiculo_e_sem_erro_e_o_abastecimento_tem_o_erro_uma_vez()
        {
            Cenario(1016);
            // Switches the schedule to the toll layout and sets product 500 as the default for
            // toll imports.
            Banco.Executar("UPDATE ediprogramacao SET tipoimportacao = 4, codigoedi = 2010 WHERE grupo = 1016; " +
                "UPDATE cadastro_vinculo_parametrotipodocumento SET produtopadraoimportacaopedagio = 500 WHERE grupo = 1016");
            // A toll line with a blank 20-character supplier: number 161, Dia, plate P1016, amount
            // 12.5 and a description.
            Arquivo(1016, "pedagio.txt", "T10-1016-A", "201" + "".PadRight(20) + "0000000161" + Dia.ToString("yyyyMMddHHmmss") + "P1016".PadRight(10) + "00000012.500PRACA 1");

            Executar();

            Assert.Equal(0L, Erros(1016, 161, "Fornecedor não localizado"));
            // With no supplier, the pre-nota is still expected to get the vehicle's driver and no
            // supplier error.
            Assert.Equal("MOT1016", Valor<string>("SELECT motorista FROM pre_notafiscalsimples WHERE grupo = 1016 AND numero = 161"));

            Banco.Executar("UPDATE ediprogramacao SET tipoimportacao = 3, codigoedi = 2000 WHERE grupo = 1016");
            // Back on the CTF layout, the empty supplier becomes 20 blanks, and exactly one
            // supplier error is expected.
            Arquivo(1016, "ctf.txt", "T10-1016-B", Linha(1016, 162, Dia, 100500, ""));
            Executar();

            Assert.Equal(1L, Erros(1016, 162, "Fornecedor não localizado no arquivo"));
        }

        [Fact]
        public void Sem_centro_de_custo_do_veiculo_o_item_fica_com_o_do_produto()
        {
            Cenario(1017);
            // With no centro on the vehicle, only the product's centro 41 is left, and 41 is
            // enabled for reduzido 3100.
            Banco.Executar("UPDATE veiculo SET centrocusto = NULL WHERE placa = 'P1017'; INSERT INTO planoconta_habilitado_centrocusto VALUES (1017, 1, 3100, 41)");
            Arquivo(1017, "ctf.txt", "T10-1017", Linha(1017, 171, Dia, 100500));

            Executar();

            Assert.Equal(41, Valor<int>("SELECT i.centrocusto FROM pre_notafiscalsimples_item i JOIN pre_notafiscalsimples p ON p.id = i.idnota WHERE p.grupo = 1017"));
            Assert.Equal(2, Status(1017, 171));
            Assert.Equal(41, Valor<int>("SELECT centrocusto FROM notafiscalsimples_item WHERE grupo = 1017"));
        }

        [Fact]
        public void Item_com_centro_de_custo_nao_habilitado_ou_que_o_banco_recusa_deixa_a_pre_nota_com_o_erro_e_sem_nota()
        {
            Cenario(1018);
            // Removing the enabled pairs leaves the vehicle's centro 40 not allowed for reduzido
            // 3100.
            Banco.Executar("DELETE FROM planoconta_habilitado_centrocusto WHERE grupo = 1018");
            Arquivo(1018, "ctf.txt", "T10-1018", Linha(1018, 181, Dia, 100500));

            Executar();

            Assert.Equal(3, Status(1018, 181));
            Assert.Equal(1L, Erros(1018, 181, "Centro de Custo 40 não habilitado para o Reduzido"));
            Assert.Equal(0L, Valor<long>("SELECT count(*) FROM notafiscalsimples WHERE grupo = 1018"));

            // Cenario clears group 1018 as well, which is why every 1018 check comes first.
            Cenario(1019);
            // An item left at sequence 1, item 1 takes the key the new note's first item would
            // use, so the insert is expected to fail with 23505 and leave no note.
            Banco.Executar("INSERT INTO notafiscalsimples_item (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia, sequenciaitem) VALUES (1019, 1, 1, 1, 5, 1, 1)");
            Arquivo(1019, "ctf.txt", "T10-1019", Linha(1019, 191, Dia, 100500));

            Executar();

            Assert.Equal(3, Status(1019, 191));
            Assert.Equal(1L, Erros(1019, 191, "23505: duplicate key"));
            Assert.Equal(0L, Valor<long>("SELECT count(*) FROM notafiscalsimples WHERE grupo = 1019"));
        }
    }
}
