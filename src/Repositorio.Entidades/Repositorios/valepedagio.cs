/*
 * Maps one toll voucher row, which the summary marks as tipodocumento 76. The row is found by the
 * unit together with the pair diferenciadornumero and numero.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Vale pedágio, tipodocumento 76.</summary>
    public class valepedagio
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        [Key, Column(Order = 4)]
        public int unidade { get; set; }

        /// <summary>
        /// The number alone does not identify a voucher, because diferenciadornumero and numero are
        /// both key parts within the unit.
        /// </summary>
        [Key, Column(Order = 5)]
        public int diferenciadornumero { get; set; }

        [Key, Column(Order = 6)]
        public int numero { get; set; }

        public int situacaointerno { get; set; }
        public int? usuarioemissor { get; set; }
    }
}
