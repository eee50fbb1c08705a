/*
 * Maps per-company settings keyed by grupo and empresa, so each company has at most one row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Configuração da empresa.</summary>
    public class empresa_configuracao
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        public string chaveacessowebservicedocumentoeletronico { get; set; }
        /// <summary>
        /// Stored as an int flag rather than a bool.
        /// </summary>
        public int checarduplicidadenotafiscalentrada { get; set; }
    }
}
