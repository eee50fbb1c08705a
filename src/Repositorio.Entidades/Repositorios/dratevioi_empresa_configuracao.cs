using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Configuração da empresa para as consultas DratevioI (chave do SIM).</summary>
    public class dratevioi_empresa_configuracao
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        public string chaveacessosim { get; set; }
    }
}
