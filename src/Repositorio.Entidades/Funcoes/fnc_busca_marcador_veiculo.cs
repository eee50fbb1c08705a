/*
 * Result shape with one nullable decimal field, marcadoranterior.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_busca_marcador_veiculo
    {
        public decimal? marcadoranterior { get; set; }
    }
}
