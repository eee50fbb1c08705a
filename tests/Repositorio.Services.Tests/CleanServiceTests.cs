/*
 * Each test fills the shared test database with a deletion schedule in agendamentodelecaoregistro,
 * its conditions and dated rows in gerardocumentoautomatico_log, then calls
 * Agendamento.ExecutarProcedimento. The deletion runs on a background thread, so the tests poll
 * logservico until it writes its closing message and only then count the rows that are left and
 * the messages it logged. The schedule's sequence number is also used as the grupo of the log rows
 * and inside the logservico parameters, which keeps each test's data apart from the others.
 * Preparar first removes leftovers from earlier runs, and each finally block deletes the schedule
 * so later runs of the procedure do not pick it up again.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Repositorio.Services.PelvivioCleanService;
using Xunit;

namespace Repositorio.Services.Tests
{
    /// <summary>CleanService: exclusão agendada, em lotes, das linhas antigas de gerardocumentoautomatico_log que atendem a condição.</summary>
    public class CleanServiceTests
    {
        /// <summary>
        /// Holds an apostrophe and a slash, so the value has to be escaped on its way into the
        /// condition and into the logged text (see the check on the "Condição montada" message).
        /// </summary>
        private const string Chave = "it's 1/2";

        /// <summary>
        /// Deletes any earlier schedule, its conditions, its log rows and its logservico lines,
        /// then inserts a fresh schedule for gerardocumentoautomatico_log on the dtinc column,
        /// active between pInicio and pFim.
        /// </summary>
        private static void Preparar(long pSequencia, int pDias, string pInicio, string pFim)
        {
            Banco.Executar(String.Format("DELETE FROM agendamentodelecaoregistro WHERE sequencia = {0}; DELETE FROM agendamentodelecaoregistro_condicao WHERE sequencia = {0}; " +
                "DELETE FROM gerardocumentoautomatico_log WHERE grupo = {0}; " +
                "DELETE FROM logservico WHERE parametros = 'pCodAgendamentoDelecaoRegistro={0}' OR parametros LIKE 'pComplemento={0};%' OR mensagem LIKE '% sequencia: {0}.'", pSequencia));
            // pDias fills the same seven columns; the test of an unmarked day passes 0 and every
            // other test passes 1.
            Banco.Executar(String.Format("INSERT INTO agendamentodelecaoregistro VALUES ({0}, 1, {1}, {1}, {1}, {1}, {1}, {1}, {1}, '{2}', '{3}', 'gerardocumentoautomatico_log', 'dtinc', 30, 2, 1, 1, 1)",
                pSequencia, pDias, pInicio, pFim));
        }

        private static void Condicao(long pSequencia, int pItem, string pCampo, string pOperador, string pValor)
        {
            Banco.Executar(String.Format("INSERT INTO agendamentodelecaoregistro_condicao VALUES ({0}, {1}, '{2}', '{3}', '{4}')", pSequencia, pItem, pCampo, pOperador, pValor.Replace("'", "''")));
        }

        /// <summary>
        /// Inserts pQuantidade identical rows, one per value of generate_series, each dated
        /// pDiasAtras days before now.
        /// </summary>
        private static void Linhas(long pGrupo, int pQuantidade, int pDiasAtras, string pLocal)
        {
            Banco.Executar(String.Format("INSERT INTO gerardocumentoautomatico_log (tipolog, codigoservico, grupo, local, dtinc) SELECT 1, 0, {0}, '{1}', now() - {2} * interval '1 day' FROM generate_series(1, {3})",
                pGrupo, pLocal.Replace("'", "''"), pDiasAtras, pQuantidade));
        }

        /// <summary>
        /// pIdade is "&lt;" for rows older than 30 days and "&gt;" for newer ones. Test rows are 40
        /// or 5 days old, so no row falls on the boundary.
        /// </summary>
        private static long Contar(long pGrupo, string pLocal, string pIdade)
        {
            return Banco.Escalar<long>(String.Format("SELECT count(*) FROM gerardocumentoautomatico_log WHERE grupo = {0} AND local = '{1}' AND dtinc {2} now() - interval '30 days'",
                pGrupo, pLocal.Replace("'", "''"), pIdade));
        }

        /// <summary>
        /// Matches both parameter forms the service logs for a sequence, then ANDs the raw SQL in
        /// pFiltro.
        /// </summary>
        private static long Logs(long pSequencia, string pFiltro)
        {
            return Banco.Escalar<long>(String.Format("SELECT count(*) FROM logservico WHERE (parametros = 'pCodAgendamentoDelecaoRegistro={0}' OR parametros LIKE 'pComplemento={0};%') AND {1}", pSequencia, pFiltro));
        }

        /// <summary>O thread do agendamento termina gravando "Finalizando agendamento, sequencia: N".</summary>
        private static void EsperarFim(params long[] pSequencias)
        {
            // One 60 s budget covers all the sequences together, not 60 s for each.
            var relogio = Stopwatch.StartNew();
            foreach (long sequencia in pSequencias)
            {
                // Polls every 200 ms until the closing message of this sequence exists.
                while (Logs(sequencia, "mensagem LIKE 'Finalizando agendamento%'") == 0)
                {
                    Assert.True(relogio.Elapsed < TimeSpan.FromSeconds(60), "o agendamento " + sequencia + " não terminou");
                    Thread.Sleep(200);
                }
            }
        }

        [Fact]
        public void Exclui_em_lotes_so_as_linhas_antigas_que_atendem_a_condicao_e_faz_a_manutencao()
        {
            // Condition grupo = 400 AND local = Chave. Rows: 5 old matching, 2 old with another
            // local, 3 recent matching. Only the 5 should go.
            Preparar(400, 1, "00:00:00", "23:59:59");
            Condicao(400, 1, "grupo", "=", "400");
            Condicao(400, 2, "local", "=", Chave);
            Linhas(400, 5, 40, Chave);
            Linhas(400, 2, 40, "outro");
            Linhas(400, 3, 5, Chave);
            try
            {
                new Agendamento().ExecutarProcedimento();
                EsperarFim(400);

                Assert.Equal(0, Contar(400, Chave, "<"));
                Assert.Equal(3, Contar(400, Chave, ">"));
                Assert.Equal(2, Contar(400, "outro", "<"));
                // The exclusion messages, in log order: five matching rows removed in rounds of 2,
                // 2 and 1, then a round that finds 0 and ends the loop.
                Assert.Equal("2,2,1,0", Banco.Escalar<string>("SELECT string_agg(substring(mensagem from 'excluídos: (\\d+)'), ',' ORDER BY sequencia) FROM logservico " +
                    "WHERE parametros = 'pCodAgendamentoDelecaoRegistro=400' AND mensagem LIKE 'Os registros da tabela gerardocumentoautomatico_log%'"));
                // Four messages, the same number as the exclusion rounds above. The pattern
                // expects the value's quotes doubled twice over and its slash doubled in the
                // logged condition.
                Assert.Equal(4, Logs(400, "mensagem LIKE 'Condição montada com sucesso%local = ''''it''''''''s 1//2''''%'"));
                // Each of the three maintenance steps is expected exactly once, after the
                // deletions.
                Assert.Equal(3, Logs(400, "mensagem IN ('Executado VACUUM ANALYZE tabela gerardocumentoautomatico_log.', 'Executado VACUUM FULL tabela gerardocumentoautomatico_log.', 'Executado REINDEX tabela gerardocumentoautomatico_log.')"));
                // A clean run logs nothing of tipolog 2 or 3 for this sequence.
                Assert.Equal(0, Logs(400, "tipolog IN (2, 3)"));
            }
            finally
            {
                Banco.Executar("DELETE FROM agendamentodelecaoregistro WHERE sequencia = 400");
            }
        }

        [Fact]
        public void Janela_que_passa_da_meia_noite_exclui_tambem_antes_dela()
        {
            // de uma hora atrás até duas horas atrás no dia seguinte: a hora final é menor que a inicial
            Preparar(405, 1, DateTime.Now.AddHours(-1).ToString("HH:mm:ss"), DateTime.Now.AddHours(-2).ToString("HH:mm:ss"));
            Condicao(405, 1, "grupo", "=", "405");
            Linhas(405, 3, 40, Chave);
            try
            {
                new Agendamento().ExecutarProcedimento();
                // Checked before waiting: the test expects the schedule to be logged as started by
                // the time ExecutarProcedimento returns.
                Assert.Equal(1, Logs(405, "parametros LIKE '%pMensagem=ADICIONADO%'"));
                EsperarFim(405);

                Assert.Equal(0, Contar(405, Chave, "<"));
            }
            finally
            {
                Banco.Executar("DELETE FROM agendamentodelecaoregistro WHERE sequencia = 405");
            }
        }

        [Fact]
        public void Dia_nao_marcado_ou_janela_fechada_nao_inicia_nada()
        {
            // 401 has all day columns at 0. For 402 the window opens two hours from now, so the
            // current time is outside it, even when the window crosses midnight.
            Preparar(401, 0, "00:00:00", "23:59:59");
            Preparar(402, 1, DateTime.Now.AddHours(2).ToString("HH:mm:ss"), DateTime.Now.AddHours(3).ToString("HH:mm:ss"));
            Linhas(401, 2, 40, Chave);
            Linhas(402, 2, 40, Chave);
            try
            {
                new Agendamento().ExecutarProcedimento();

                foreach (long sequencia in new long[] { 401, 402 })
                {
                    // Both schedules must still be checked once each, even though neither starts;
                    // neither has conditions, and all their rows must survive.
                    Assert.Equal(1L, Banco.Escalar<long>("SELECT count(*) FROM logservico WHERE mensagem = 'Verificando agendamento de sequencia: " + sequencia + ".'"));
                    Assert.Equal(0, Logs(sequencia, "parametros LIKE '%pMensagem=ADICIONADO%'"));
                    Assert.Equal(2, Contar(sequencia, Chave, "<"));
                }
            }
            finally
            {
                Banco.Executar("DELETE FROM agendamentodelecaoregistro WHERE sequencia IN (401, 402)");
            }
        }

        [Fact]
        public void Condicao_que_nao_se_monta_ou_exclusao_que_falha_nao_exclui_nada_e_registra_o_aviso()
        {
            // 403 names a column the table lacks, so building the condition fails. 404 compares
            // the integer column grupo with the text 'quatro', so the condition builds but
            // PostgreSQL rejects the DELETE.
            Preparar(403, 1, "00:00:00", "23:59:59");
            Condicao(403, 1, "naoexiste", "=", "403");
            Preparar(404, 1, "00:00:00", "23:59:59");
            Condicao(404, 1, "grupo", "=", "quatro");
            Linhas(403, 2, 40, Chave);
            Linhas(404, 2, 40, Chave);
            try
            {
                new Agendamento().ExecutarProcedimento();
                // Both schedules still write their closing message after the error, so waiting for
                // them works here too.
                EsperarFim(403, 404);

                Assert.Equal(2, Contar(403, Chave, "<"));
                Assert.Equal(2, Contar(404, Chave, "<"));
                Assert.Equal(1, Logs(403, "tipolog = 3 AND mensagem = 'Ocorre um erro ao montar a condição para o agendamento de sequencia 403, retorno: Item 1: a tabela gerardocumentoautomatico_log não tem o campo naoexiste.'"));
                Assert.Equal(1, Logs(404, "tipolog = 3 AND mensagem LIKE 'Ocorre um erro ao tentar excluir os registros da tabela gerardocumentoautomatico_log, retorno: %invalid input syntax for type integer%'"));
                // After either failure no maintenance step (VACUUM, REINDEX) may run.
                Assert.Equal(0, Logs(403, "mensagem LIKE 'Executado%'") + Logs(404, "mensagem LIKE 'Executado%'"));
            }
            finally
            {
                Banco.Executar("DELETE FROM agendamentodelecaoregistro WHERE sequencia IN (403, 404)");
            }
        }
    }
}
