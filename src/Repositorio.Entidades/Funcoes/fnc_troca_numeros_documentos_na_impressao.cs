/*
 * Holds two non-nullable ints, numeroinicialaserretornado and numerofinalaserretornado, both
 * defaulting to 0.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_troca_numeros_documentos_na_impressao
    {
        public int numeroinicialaserretornado { get; set; }
        public int numerofinalaserretornado { get; set; }
    }
}
