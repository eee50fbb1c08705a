/*
 * Describes one document of an SAC download request and the files produced for it. Four outputs
 * each have a situation code, a file name and content: the XML, the cancellation XML, the document
 * PDF and the invoice PDF.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Documento de uma solicitação de download do SAC e os arquivos gerados para ele.</summary>
    public class sac_solicitacaodownloaddocumento
    {
        /// <summary>
        /// Keyed by its own id alone. The request link in idsolicitacao is not part of the key.
        /// </summary>
        [Key, Column(Order = 1)]
        public long id { get; set; }

        /// <summary>
        /// Refers to sac_solicitacaodownload.id by value only, because no navigation property or
        /// foreign-key attribute declares the link.
        /// </summary>
        public long idsolicitacao { get; set; }
        public int tipodocumento { get; set; }
        public int grupo { get; set; }
        public int empresa { get; set; }
        public int filial { get; set; }
        public int unidade { get; set; }
        public int? diferenciadornumero { get; set; }
        public int? serie { get; set; }
        public long? numero { get; set; }
        public string chaveacesso { get; set; }
        public int situacaoxml { get; set; }
        public string nomearquivoxml { get; set; }
        /// <summary>
        /// XML contents are held as text, while the PDF contents are byte arrays.
        /// </summary>
        public string conteudoarquivoxml { get; set; }
        public int situacaoxmlcancelamento { get; set; }
        public string nomearquivoxmlcancelamento { get; set; }
        public string conteudoarquivoxmlcancelamento { get; set; }
        public int situacaopdf { get; set; }
        public string nomearquivopdfdocumento { get; set; }
        public byte[] conteudoarquivopdfdocumento { get; set; }
        public int situacaofatura { get; set; }
        /// <summary>
        /// The invoice identity fields are nullable, so a row can exist without a linked invoice.
        /// </summary>
        public int? filialfatura { get; set; }
        public int? unidadefatura { get; set; }
        public int? diferenciadornumerofatura { get; set; }
        public int? numerofatura { get; set; }
        public int? sequenciafatura { get; set; }
        public string nomearquivopdffatura { get; set; }
        public byte[] conteudoarquivopdffatura { get; set; }
    }
}
