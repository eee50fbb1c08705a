using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Centro de custo habilitado para uma conta reduzida do plano de contas.</summary>
    public class planoconta_habilitado_centrocusto
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int reduzido { get; set; }

        [Key, Column(Order = 4)]
        public int centrocusto { get; set; }
    }
}
