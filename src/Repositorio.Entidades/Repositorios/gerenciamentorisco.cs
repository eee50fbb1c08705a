/*
 * Maps a risk management record keyed by sequencia alone. It holds cancellation data and nullable
 * pointers to the origin document's grupo, empresa, filial and unidade.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Gerenciamento de risco de uma viagem.</summary>
    public class gerenciamentorisco
    {
        [Key, Column(Order = 1)]
        public long sequencia { get; set; }

        /// <summary>
        /// Null means no cancellation date is stored.
        /// </summary>
        public DateTime? dtcancelamento { get; set; }
        public int cancelarautomaticamente { get; set; }
        public string justificativacancelamento { get; set; }
        public int? grupodocumentoorigem { get; set; }
        public int? empresadocumentoorigem { get; set; }
        public int? filialdocumentoorigem { get; set; }
        public int? unidadedocumentoorigem { get; set; }
    }
}
