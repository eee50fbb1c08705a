using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Log da importação EDI de uma agenda (EdiProgramacao_Log).</summary>
    public class ediprogramacao_log
    {
        [Key, Column(Order = 1)]
        public long id { get; set; }

        public long sequencia { get; set; }
        public string mensagem { get; set; }
    }
}
