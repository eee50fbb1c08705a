/*
 * Maps a transport document identified by a seven-part composite key, from grupo through numero,
 * in the order set by Column Order. The same key shape is used by manifesto and
 * manifestoeletronico.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Conhecimento de transporte (CT-e), tipodocumento 6.</summary>
    public class conhecimento
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        [Key, Column(Order = 4)]
        public int unidade { get; set; }

        [Key, Column(Order = 5)]
        public int diferenciadornumero { get; set; }

        [Key, Column(Order = 6)]
        public int serie { get; set; }

        [Key, Column(Order = 7)]
        public int numero { get; set; }

        public int tipoinclusao { get; set; }
        public int emissaoeletronica { get; set; }
        /// <summary>
        /// A reference-type string, so it can be null; nothing here enforces its length or format.
        /// </summary>
        public string chaveacessocte { get; set; }
        public string remetente { get; set; }
        public string destinatario { get; set; }
        /// <summary>
        /// Holds a value in the same string form used as the key of cadastro.
        /// </summary>
        public string cnpjcpfcodigopagadorfrete { get; set; }
        public int? codigousuario { get; set; }
        public int? usuarioemissor { get; set; }
        /// <summary>
        /// Null means no cancellation date is stored.
        /// </summary>
        public DateTime? dtcancelamento { get; set; }
    }
}
