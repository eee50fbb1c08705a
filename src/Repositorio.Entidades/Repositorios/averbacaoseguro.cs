/*
 * Holds one insurance endorsement keyed by grupo, empresa and sequencia, in that order. The
 * document it covers is found through separate non-key fields: branch, unit, number
 * differentiator, series and number.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Averbação de seguro de um documento de transporte.</summary>
    public class averbacaoseguro
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public long sequencia { get; set; }

        public int tipodocumento { get; set; }
        public int evento { get; set; }
        public int situacao { get; set; }
        /// <summary>
        /// Kept as a plain int, so a new object starts at 0 attempts.
        /// </summary>
        public int qtdtentativatransmissao { get; set; }
        public DateTime dtinc { get; set; }
        public int filialdocumento { get; set; }
        public int unidadedocumento { get; set; }
        public int diferenciadornumerodocumento { get; set; }
        /// <summary>
        /// Series is nullable, unlike the other document fields, so it may be left empty.
        /// </summary>
        public int? seriedocumento { get; set; }
        public int numerodocumento { get; set; }
        /// <summary>
        /// Both nullable; null leaves no endorsement branch or unit set.
        /// </summary>
        public int? filialaverbacao { get; set; }
        public int? unidadeaverbacao { get; set; }
    }
}
