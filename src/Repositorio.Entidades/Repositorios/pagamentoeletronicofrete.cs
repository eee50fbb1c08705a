/*
 * Maps one electronic freight payment row. The key is the composite grupo, empresa and sequencia,
 * and each Column Order value sets that column's place in the key, so key lookups must pass values
 * in that order.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Pagamento eletrônico de frete (PEF), tipodocumento 133.</summary>
    public class pagamentoeletronicofrete
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int sequencia { get; set; }

        public int administradorapef { get; set; }
        public int cancelarautomaticamente { get; set; }
        public string justificativacancelamento { get; set; }
    }
}
