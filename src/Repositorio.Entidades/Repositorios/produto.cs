/*
 * Maps a product keyed by grupo, empresa and codigo; its only other column, tipocombustivel, is
 * nullable.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Produto.</summary>
    public class produto
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int codigo { get; set; }

        public int? tipocombustivel { get; set; }
    }
}
