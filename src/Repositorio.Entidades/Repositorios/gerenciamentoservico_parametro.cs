/*
 * Maps a service parameter as a name-value pair keyed by codigoservico and nomeparametro. Each
 * name appears once per service, and its value is held as a string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Parâmetro de um serviço (nome do parâmetro e valor).</summary>
    public class gerenciamentoservico_parametro
    {
        [Key, Column(Order = 1)]
        public int codigoservico { get; set; }

        [Key, Column(Order = 2)]
        public string nomeparametro { get; set; }

        public string valorparametro { get; set; }
    }
}
