/*
 * Maps a branch keyed by grupo, empresa and codigo, with its cnpj string and an active flag stored
 * as an int.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Filial da empresa.</summary>
    public class filial
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int codigo { get; set; }

        public string cnpj { get; set; }
        /// <summary>
        /// An int flag, not a bool; 0 is its default for a new object.
        /// </summary>
        public int ativoinativo { get; set; }
    }
}
