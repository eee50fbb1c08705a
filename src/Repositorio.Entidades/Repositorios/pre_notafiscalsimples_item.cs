/*
 * Holds one item line of a simple pre-invoice. Product, fuel, accounting and value fields are all
 * nullable, so each can be saved without a value.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Item da pré-nota fiscal simples.</summary>
    public class pre_notafiscalsimples_item
    {
        /// <summary>
        /// The composite key is idnota first and sequenciaitem second, so item numbers can repeat
        /// across different notes.
        /// </summary>
        [Key, Column(Order = 1)]
        public long idnota { get; set; }

        [Key, Column(Order = 2)]
        public int sequenciaitem { get; set; }

        public int grupo { get; set; }
        public int empresa { get; set; }
        public int filial { get; set; }
        public int unidade { get; set; }
        public int? diferenciadorsequencia { get; set; }
        public DateTime dtinc { get; set; }
        public int? produto { get; set; }
        public int? grupoproduto { get; set; }
        public int? subgrupoproduto { get; set; }
        public int? tipocombustivel { get; set; }
        public int? bombacombustivel { get; set; }
        public int? basepara { get; set; }
        public int? reduzido { get; set; }
        public int? centrocusto { get; set; }
        public string complementodescricaoproduto { get; set; }
        /// <summary>
        /// Nothing here computes valortotal from quantidade, valorunitario or valordesconto, so
        /// whoever fills an item must keep them consistent.
        /// </summary>
        public decimal? quantidade { get; set; }
        public decimal? valorunitario { get; set; }
        public decimal? valortotal { get; set; }
        public decimal? valordesconto { get; set; }
    }
}
