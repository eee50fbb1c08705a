using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Código de erro da administradora de averbação e se o serviço deve reprocessar o documento.</summary>
    public class averbacaoseguro_listaerro
    {
        [Key, Column(Order = 1)]
        public string codigoerroadministradora { get; set; }

        public int servicoreprocessarerro { get; set; }
    }
}
