/*
 * Maps a toll voucher pending transmission with a seven-part key. Here sequencia comes first,
 * ahead of grupo, followed by the company location and the diferenciadorsequencia and
 * sequenciadocumento pair.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Vale pedágio a transmitir, gerado pela emissão automática.</summary>
    public class gerardocumentoautomatico_valepedagio
    {
        [Key, Column(Order = 1)]
        public long sequencia { get; set; }

        [Key, Column(Order = 2)]
        public int grupo { get; set; }

        [Key, Column(Order = 3)]
        public int empresa { get; set; }

        [Key, Column(Order = 4)]
        public int filial { get; set; }

        [Key, Column(Order = 5)]
        public int unidade { get; set; }

        [Key, Column(Order = 6)]
        public int diferenciadorsequencia { get; set; }

        [Key, Column(Order = 7)]
        public long sequenciadocumento { get; set; }

        public int situacao { get; set; }
        /// <summary>
        /// Attempt counter, named differently from the qtdtentativatransmissao columns used
        /// elsewhere.
        /// </summary>
        public int tentativatransmitir { get; set; }
    }
}
