/*
 * Maps a queue entry for distributing XML and PDF files, keyed by sequencia alone. The XML and PDF
 * sides have separate status columns, so each can change independently. Every document-identifying
 * column is nullable, so an entry can exist without a full document key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Fila dos XML (e PDF) de documentos eletrônicos a distribuir.</summary>
    public class filaxmldistribuicao
    {
        [Key, Column(Order = 1)]
        public long sequencia { get; set; }

        public int tipo { get; set; }
        public int situacao { get; set; }
        public int situacaopdf { get; set; }
        public int? tipodocumento { get; set; }
        public int? grupo { get; set; }
        public int? empresa { get; set; }
        public int? filial { get; set; }
        public int? unidade { get; set; }
        public string cnpjcpfcodigoemissor { get; set; }
        public int? diferenciadornumero { get; set; }
        public int? serie { get; set; }
        public long? numero { get; set; }
        public string chaveacesso { get; set; }
        public string uf { get; set; }
        public long? numerolote { get; set; }
        public long? sequenciaevento { get; set; }
        /// <summary>
        /// The target folder is a plain string path.
        /// </summary>
        public string pastadestino { get; set; }
    }
}
