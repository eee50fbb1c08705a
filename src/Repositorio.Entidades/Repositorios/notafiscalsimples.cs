using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Nota fiscal simples (abastecimento interno e CTF).</summary>
    public class notafiscalsimples
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        [Key, Column(Order = 4)]
        public int unidade { get; set; }

        [Key, Column(Order = 5)]
        public int diferenciadorsequencia { get; set; }

        [Key, Column(Order = 6)]
        public int sequencia { get; set; }

        public decimal? marcador { get; set; }
    }
}
