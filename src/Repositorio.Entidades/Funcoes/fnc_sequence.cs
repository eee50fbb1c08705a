/*
 * Result shape with one long, sequencia, which stays zero unless set.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_sequence
    {
        public long sequencia { get; set; }
    }
}
