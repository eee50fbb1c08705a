/*
 * Result shape with two nullable decimals: valordesconto and valorapagar.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_calcula_notafiscalsimplesexterna
    {
        public decimal? valordesconto { get; set; }
        public decimal? valorapagar { get; set; }
    }
}
