/*
 * Maps a received document entry keyed by grupo, empresa, filial and sequencia. unidade sits
 * outside the key and is nullable, so a row may have no unit.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Documento da manifestação do destinatário (NF-e recebida).</summary>
    public class manifestacaodestinatario
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        [Key, Column(Order = 4)]
        public long sequencia { get; set; }

        public int? unidade { get; set; }
        /// <summary>
        /// Access key string; it is not part of the key.
        /// </summary>
        public string chaveacesso { get; set; }
    }
}
