/*
 * Entity whose six Key columns, numbered 1 to 6 through Column(Order), form one composite key
 * running from grupo to numero; the other three fields are nullable.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Afretamento (contrato de frete com terceiro), tipodocumento 24.</summary>
    public class afretamento
    {
        /// <summary>
        /// Column Order, not declaration order, fixes the key sequence, so a lookup by key passes
        /// grupo, empresa, filial, unidade, diferenciadornumero and numero in that order.
        /// </summary>
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        [Key, Column(Order = 4)]
        public int unidade { get; set; }

        [Key, Column(Order = 5)]
        public int diferenciadornumero { get; set; }

        [Key, Column(Order = 6)]
        public int numero { get; set; }

        public int? codigousuario { get; set; }
        public int? usuarioemissor { get; set; }
        public decimal? valorvalepedagio { get; set; }
    }
}
