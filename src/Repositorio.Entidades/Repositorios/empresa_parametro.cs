/*
 * Maps company parameters keyed by grupo, empresa and tipodocumento, so each document type of a
 * company has its own row of settings.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Parâmetros da empresa por tipo de documento.</summary>
    public class empresa_parametro
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int tipodocumento { get; set; }

        public int definicaotacequiparado { get; set; }
        public int buscarmotorista { get; set; }
        public int utilizarcentrocustoedictf { get; set; }
        public int valorutilizaredictf { get; set; }
        /// <summary>
        /// The only nullable setting; null leaves it unset, while the int flags above default to 0.
        /// </summary>
        public int? reduzido1 { get; set; }
    }
}
