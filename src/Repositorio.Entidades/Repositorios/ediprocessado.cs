using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Intercâmbio EDI já importado (identificação do arquivo).</summary>
    public class ediprocessado
    {
        [Key, Column(Order = 1)]
        public string identificacao { get; set; }
    }
}
