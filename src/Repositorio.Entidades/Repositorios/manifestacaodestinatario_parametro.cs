/*
 * Maps recipient-manifestation settings keyed by grupo, empresa and filial, so each branch has one
 * row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Parâmetros da manifestação do destinatário por filial.</summary>
    public class manifestacaodestinatario_parametro
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        /// <summary>
        /// Nullable, so a branch may have no unit set for importing incoming invoices.
        /// </summary>
        public int? unidadeimportacaonotafiscalentrada { get; set; }
        public int notafiscalentradaautomaticousuarioemissor { get; set; }
    }
}
