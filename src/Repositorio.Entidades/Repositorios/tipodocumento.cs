/*
 * Maps a document type as an int codigo key paired with a string descricao.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Tipo de documento.</summary>
    public class tipodocumento
    {
        [Key, Column(Order = 1)]
        public int codigo { get; set; }

        public string descricao { get; set; }
    }
}
