using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Arquivo a sincronizar com o armazenamento do DratevioIWS.</summary>
    public class armazenamentosincronizacao
    {
        [Key, Column(Order = 1)]
        public long id { get; set; }

        public int situacao { get; set; }
    }
}
