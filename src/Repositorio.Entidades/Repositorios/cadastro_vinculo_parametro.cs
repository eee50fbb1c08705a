/*
 * Maps link parameters with a four-part key: grupo, empresa, cnpjcpfcodigo and tipovinculo, in
 * that order. One registration can therefore have a separate row for each link type within each
 * company.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Parâmetros do vínculo de um cadastro com a empresa.</summary>
    public class cadastro_vinculo_parametro
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public string cnpjcpfcodigo { get; set; }

        [Key, Column(Order = 4)]
        public int tipovinculo { get; set; }
    }
}
