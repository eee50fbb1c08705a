/*
 * Maps an electronic document batch keyed by grupo, empresa, uf, tipodocumento and numerolote.
 * These same five fields lead the key of documentoeletronicolote_documento, which adds the access
 * key to list each document in the batch.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Lote de documentos eletrônicos enviado à SEFAZ pelo EDIWS.</summary>
    public class documentoeletronicolote
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public string uf { get; set; }

        [Key, Column(Order = 4)]
        public int tipodocumento { get; set; }

        [Key, Column(Order = 5)]
        public long numerolote { get; set; }

        public int filial { get; set; }
        public int unidade { get; set; }
        public int situacao { get; set; }
        /// <summary>
        /// Null while no delivery receipt number is stored.
        /// </summary>
        public long? numeroreciboentrega { get; set; }
        public int? usuario { get; set; }
        public int qtdtentativatransmissao { get; set; }
    }
}
