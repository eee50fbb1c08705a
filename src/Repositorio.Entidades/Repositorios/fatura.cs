/*
 * Maps a fatura row keyed by grupo, empresa, filial, unidade and sequencia, in that Column Order.
 * composicao is a required int, while dtcancelamento and codigousuario may be null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Fatura, tipodocumento 7.</summary>
    public class fatura
    {
        /// <summary>
        /// Column Order fixes the position of each part in the composite key.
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
        public int sequencia { get; set; }

        public int composicao { get; set; }
        public DateTime? dtcancelamento { get; set; }
        public int? codigousuario { get; set; }
    }
}
