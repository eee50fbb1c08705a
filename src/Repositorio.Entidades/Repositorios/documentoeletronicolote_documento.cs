/*
 * Maps one document inside an electronic document batch. Its first five key parts match
 * documentoeletronicolote's key, and chaveacesso as the sixth part lets a batch hold many
 * documents, each access key at most once per batch. Nullable fields point back to the issuing
 * document's branch, unit, series and number.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Documento de um lote de documentos eletrônicos e a resposta da SEFAZ para ele.</summary>
    public class documentoeletronicolote_documento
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

        [Key, Column(Order = 6)]
        public string chaveacesso { get; set; }

        public int situacao { get; set; }
        public string descricaostatusresposta { get; set; }
        public int? filialdocumento { get; set; }
        public int? unidadedocumento { get; set; }
        public int? diferenciadornumerodocumento { get; set; }
        public int? seriedocumento { get; set; }
        public long? numerosequenciadocumento { get; set; }
        public string cnpjcpfcodigoemissordocumento { get; set; }
        /// <summary>
        /// A per-document attempt counter, separate from the batch's own qtdtentativatransmissao.
        /// </summary>
        public int qtdtentativatransmissao { get; set; }
    }
}
