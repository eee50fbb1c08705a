/*
 * Result shape holding only a non-nullable boolean, retorno, false by default.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_gerenciamentoservico_atualizarultimaexecucao
    {
        public bool retorno { get; set; }
    }
}
