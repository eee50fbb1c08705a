/*
 * Runs CleanService through Program and checks that it stamps its last run time for service code
 * 1.
 */
using Xunit;

namespace Repositorio.Services.Tests
{
    public class InicioTests
    {
        [Fact]
        public void O_inicio_roda_o_CleanService_e_registra_a_ultima_execucao()
        {
            // Clearing the row first keeps an old timestamp from passing the check.
            Banco.Executar("DELETE FROM gerenciamentoservico WHERE codigoservico = 1");
            object servico = Program.CriarServico("CleanService");

            Program.Executar(servico);

            Assert.True(Banco.Escalar<bool>("SELECT dtultimaexecucao > now() - interval '1 minute' FROM gerenciamentoservico WHERE codigoservico = 1"));
        }
    }
}
