/*
 * Maps a cargo manifest with the seven-part key grupo, empresa, filial, unidade,
 * diferenciadornumero, serie and numero, the same key shape as conhecimento and
 * manifestoeletronico. Its electronic freight payment fields and afretamento reference are all
 * nullable.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Manifesto de carga, tipodocumento 23.</summary>
    public class manifesto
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

        public int? codigousuario { get; set; }
        public string cnpjcpfcodigoveiculo { get; set; }
        /// <summary>
        /// Nullable payment fields; null leaves the manifest with no payment administrator.
        /// </summary>
        public int? pagamentoeletronicofrete { get; set; }
        public int? administradorapef { get; set; }
        public int? codigoadministradorapef { get; set; }
        public int? trajeto { get; set; }
        /// <summary>
        /// These four nullable fields together identify an afretamento by branch, unit,
        /// differentiator and number.
        /// </summary>
        public int? filialafretamento { get; set; }
        public int? unidadeafretamento { get; set; }
        public int? diferenciadornumeroafretamento { get; set; }
        public int? numeroafretamento { get; set; }
    }
}
