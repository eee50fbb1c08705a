/*
 * Stores one electronic document XML with its identity and its cancellation and insurer details.
 * The four-column composite key ends in a long sequencia, so the counter can exceed the int range
 * used by the other key parts.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>XML de documento eletrônico (CT-e, NF-e, MDF-e) importado ou baixado.</summary>
    public class xmldocumentoeletronico
    {
        /// <summary>
        /// Key order is grupo, empresa, filial, sequencia, and key lookups must pass values in this
        /// order.
        /// </summary>
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        [Key, Column(Order = 4)]
        public long sequencia { get; set; }

        public DateTime dtinc { get; set; }
        /// <summary>
        /// dtalt and dtcancelamento are nullable, unlike dtinc, which always holds a value.
        /// </summary>
        public DateTime? dtalt { get; set; }
        public int tipodocumento { get; set; }
        public int tipoinclusao { get; set; }
        /// <summary>
        /// Holds enuIDEEProcessar values, such as 1 for IncluirDocumentoEletronico. The column is a
        /// short, so the enum needs an explicit cast.
        /// </summary>
        public short operacao { get; set; }
        public string chaveacesso { get; set; }
        public string cnpjcpfcodigoemissor { get; set; }
        public string versaolayout { get; set; }
        public string conteudoxml { get; set; }
        public int emissaoterceiro { get; set; }
        public int geradodocumentoidee { get; set; }
        public int cancelardocumentoidee { get; set; }
        public DateTime? dtcancelamento { get; set; }
        public long? numeroprotocolocancelamento { get; set; }
        public string motivocancelamento { get; set; }
        public string cnpjcpfcodigoseguradora { get; set; }
        public string nomeseguradora { get; set; }
        public string numeroapoliceseguradora { get; set; }
        public string protocoloaverbacaoseguradora { get; set; }
    }
}
