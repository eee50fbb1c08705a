/*
 * Maps an outgoing invoice with an eight-part key that puts cnpjcpfcodigoemissor, as a string,
 * between unidade and diferenciadornumero. Two issuers can therefore use the same series and
 * number within one unit.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Nota fiscal de saída (NF-e), tipodocumento 12.</summary>
    public class notafiscalsaida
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
        public string cnpjcpfcodigoemissor { get; set; }

        [Key, Column(Order = 6)]
        public int diferenciadornumero { get; set; }

        [Key, Column(Order = 7)]
        public int serie { get; set; }

        [Key, Column(Order = 8)]
        public int numero { get; set; }

        /// <summary>
        /// A second cnpjcpfcodigo, separate from the issuer field that is part of the key.
        /// </summary>
        public string cnpjcpfcodigo { get; set; }
        public int? codigousuario { get; set; }
        public string chaveacessonfe { get; set; }
    }
}
