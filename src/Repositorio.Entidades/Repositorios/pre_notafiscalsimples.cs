/*
 * Maps a pre-invoice keyed by a long id, with the company location held as plain columns rather
 * than key parts. Its header fields are copied into a nota by
 * notafiscalsimples.TransformaPreNotaEmNotaFiscalSimples. The fuel, price, vehicle-location and
 * user columns stay on the pre-note.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Pré-nota fiscal simples importada de arquivo EDI, antes de virar nota fiscal simples.</summary>
    public class pre_notafiscalsimples
    {
        [Key, Column(Order = 1)]
        public long id { get; set; }

        public int grupo { get; set; }
        public int empresa { get; set; }
        public int filial { get; set; }
        public int unidade { get; set; }
        /// <summary>
        /// Nullable here but required in the nota's key; the transformation turns null into 0.
        /// </summary>
        public int? diferenciadorsequencia { get; set; }
        public int tipodocumento { get; set; }
        public int status { get; set; }
        public int semaforo { get; set; }
        public string fornecedor { get; set; }
        public long numero { get; set; }
        /// <summary>
        /// Non-nullable dates default to DateTime.MinValue if never set, and that value is copied
        /// into the nota as a non-null date.
        /// </summary>
        public DateTime dtemissao { get; set; }
        public DateTime dtentrada { get; set; }
        public DateTime dtinc { get; set; }
        public string veiculo { get; set; }
        public string motorista { get; set; }
        public int? tipofrota { get; set; }
        public int? empresalocado { get; set; }
        public int? filiallocado { get; set; }
        public int? unidadelocado { get; set; }
        public string cnpjcpfcodigoveiculo { get; set; }
        public int? filialproprietaria { get; set; }
        public int? condicaopagamento { get; set; }
        public int? formapagamento { get; set; }
        public int moedautilizada { get; set; }
        public int codigousuario { get; set; }
        public int usuarioemissor { get; set; }
        public int? tipocombustivel { get; set; }
        public decimal? quantidadetotalcombustivel { get; set; }
        public decimal? valorunitario { get; set; }
        public decimal? valortotal { get; set; }
        public decimal? valordesconto { get; set; }
        public decimal? valorapagar { get; set; }
        public string complementodescricaoproduto { get; set; }
        /// <summary>
        /// This decimal is copied unchanged to the nota's marcador.
        /// </summary>
        public decimal? marcador { get; set; }

        /// <summary>Cavalo ligado ao veículo na hora do processamento (buscaCavalo); vai para a nota, não é coluna da pré-nota.</summary>
        [NotMapped]
        public string cavalo { get; set; }
    }
}
