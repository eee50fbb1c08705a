/*
 * Maps one accounting grouping per product, keyed by grupo, empresa and produto. Every grouping
 * column is nullable, so any of them can be left unset.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Agrupamento contábil do produto (grupo, subgrupo, conta reduzida, centro de custo).</summary>
    public class produto_agrupamento
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int produto { get; set; }

        public int? grupoproduto { get; set; }
        public int? subgruproduto { get; set; }
        public int? reduzido { get; set; }
        public int? centrocusto { get; set; }
        /// <summary>
        /// Nullable like the rest; null and 0 are different stored values.
        /// </summary>
        public int? basepara { get; set; }
    }
}
