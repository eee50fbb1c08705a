/*
 * Tests the data layer, service parameters and the service log against a live database. Rows are
 * set up and checked through the Banco helper, and the code under test runs inside a Transacao.
 * Each test that writes first deletes the grupo 90 rows, so rows left by earlier runs cannot
 * change the counts. The final checks run after the using block has ended and read the table
 * through Banco rather than through the test's context.
 */
using System;
using System.Linq;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Funcoes;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Xunit;

namespace Repositorio.Services.Tests
{
    /// <summary>As regras da camada de dados, do log e dos parâmetros em que todos os serviços se apoiam.</summary>
    public class DadosTests
    {
        /// <summary>
        /// Builds a conhecimento whose key is fixed at grupo 90, empresa 1, filial 2, unidade 3,
        /// diferenciadornumero 4, serie 5, so the only difference between rows is pNumero.
        /// remetente "R" and destinatario "D" are the baseline values that the update test compares
        /// against.
        /// </summary>
        private static conhecimento Conhecimento(int pNumero)
        {
            return new conhecimento { grupo = 90, empresa = 1, filial = 2, unidade = 3, diferenciadornumero = 4, serie = 5, numero = pNumero, remetente = "R", destinatario = "D" };
        }

        [Fact]
        public void Find_pela_chave_composta_na_ordem_dos_chamadores_e_Atualizar_grava_so_os_campos_nomeados()
        {
            Banco.Executar("DELETE FROM conhecimento WHERE grupo = 90");
            using (var transacao = new Transacao())
            using (var repositorio = new conhecimentoRepositorio(transacao.getContext()))
            {
                repositorio.Adicionar(Conhecimento(7001));
                repositorio.Adicionar(Conhecimento(7002));
                Assert.Equal(2, repositorio.SaveAll());

                // Find takes the key parts in the order grupo, empresa, filial, unidade,
                // diferenciadornumero, serie, numero. The next assertion changes only serie from 5
                // to 6, which matches no row and returns null.
                var achado = repositorio.Find(90, 1, 2, 3, 4, 5, 7002);
                Assert.Equal(7002, achado.numero);
                Assert.Null(repositorio.Find(90, 1, 2, 3, 4, 6, 7002));

                achado.remetente = "NOVO";
                achado.destinatario = "IGNORADO";
                // Only "remetente" is named, so the change to destinatario is not written. Row
                // 7002 therefore reads "NOVO|D", and row 7001 keeps "R".
                repositorio.Atualizar(achado, "remetente");
                repositorio.SaveAll();
            }
            Assert.Equal("NOVO|D", Banco.Escalar<string>("SELECT remetente || '|' || destinatario FROM conhecimento WHERE grupo = 90 AND numero = 7002"));
            Assert.Equal("R", Banco.Escalar<string>("SELECT remetente FROM conhecimento WHERE grupo = 90 AND numero = 7001"));
        }

        [Fact]
        public void Rollback_desfaz_o_que_foi_gravado_depois_do_Begin()
        {
            Banco.Executar("DELETE FROM conhecimento WHERE grupo = 90");
            using (var transacao = new Transacao())
            using (var repositorio = new conhecimentoRepositorio(transacao.getContext()))
            {
                repositorio.Adicionar(Conhecimento(7101));
                repositorio.SaveAll();

                // Begin comes after the first SaveAll, so 7101 is already stored. Inside the
                // transaction 7102 is added and 7101 deleted, which leaves a count of 1. Rollback
                // undoes both changes, so only "7101" remains.
                transacao.Begin();
                repositorio.Adicionar(Conhecimento(7102));
                repositorio.Excluir(repositorio.Find(90, 1, 2, 3, 4, 5, 7101));
                repositorio.SaveAll();
                Assert.Equal(1, repositorio.Get(x => x.grupo == 90).Count());
                transacao.Rollback();
            }
            Assert.Equal("7101", Banco.Escalar<string>("SELECT string_agg(numero::text, ',') FROM conhecimento WHERE grupo = 90"));
        }

        [Fact]
        public void ExecuteProc_liga_as_colunas_do_resultado_da_funcao()
        {
            using (var transacao = new Transacao())
            {
                var funcao = new fnc_sequenceFuncao(transacao.getContext());
                // Executar returns the next value of the "teste_dados" sequence for 90/1/2.
                // ExecuteProc receives SQL literals that are already quoted, and the second call
                // must return exactly one more than the first.
                long primeiro = funcao.Executar("teste_dados", 90, 1, 2);
                var linha = funcao.ExecuteProc("fnc_sequence", "'teste_dados'", "90", "1", "2").Single();
                Assert.Equal(primeiro + 1, linha.sequencia);
            }
        }

        [Fact]
        public void Parametros_sao_lidos_de_gerenciamentoservico_parametro_e_recarregados()
        {
            int codigo = (int)enuCodigoServico.PelvivioProcessarNumeracao;
            Banco.Executar("DELETE FROM gerenciamentoservico_parametro WHERE codigoservico = " + codigo);
            Banco.Parametro(codigo, "processarConhecimento", "true");
            Banco.Parametro(codigo, "DiaAnteriorProcessarDocumento", "7");
            using (var transacao = new Transacao())
            {
                // The constructor loads the parameters from the context. A parameter with no row,
                // such as EDIWS_RaizUrl, comes back as an empty string.
                var parametros = new Repositorio.Services.Maintenance.PelvivioProcessarNumeracao(null, null, transacao.getContext());
                Assert.True(parametros.processarConhecimento);
                Assert.Equal(7, parametros.DiaAnteriorProcessarDocumento);
                Assert.Equal("", parametros.EDIWS_RaizUrl);

                Banco.Parametro(codigo, "DiaAnteriorProcessarDocumento", "3");
                // CarregarParametros reads the table again on the same object, so the changed
                // value 3 replaces the 7 loaded earlier.
                parametros.CarregarParametros(transacao.getContext());
                Assert.Equal(3, parametros.DiaAnteriorProcessarDocumento);
            }
        }

        [Fact]
        public void GravarLog_grava_uma_linha_com_a_mensagem_os_dados_e_a_excecao()
        {
            using (var transacao = new Transacao())
            {
                var log = new LogIncluir(enuCodigoServico.CleanService, "Teste", "Teste", transacao.getContext());
                // The named arguments tipodocumento and grupo are stored in parametros as
                // "tipodocumento=6; grupo=90". enuTipoLog.Warning is stored as tipolog 3, and the
                // exception text is stored in excecao.
                log.GravarLog(enuTipoLog.Warning, "DadosTests.GravarLog", "mensagem de teste", tipodocumento: 6, grupo: 90, erro: new InvalidOperationException("falhou"));
            }
            // ORDER BY sequencia DESC LIMIT 1 picks the newest row for this rotina, because
            // earlier runs leave rows in logservico.
            Assert.Equal("mensagem de teste|tipodocumento=6; grupo=90|3",
                Banco.Escalar<string>("SELECT mensagem || '|' || parametros || '|' || tipolog FROM logservico WHERE rotina = 'DadosTests.GravarLog' ORDER BY sequencia DESC LIMIT 1"));
            Assert.Contains("falhou", Banco.Escalar<string>("SELECT excecao FROM logservico WHERE rotina = 'DadosTests.GravarLog' ORDER BY sequencia DESC LIMIT 1"));
        }
    }
}
