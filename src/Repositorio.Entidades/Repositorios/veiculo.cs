/*
 * Maps a vehicle keyed only by its placa string, so each plate is unique and required. Every other
 * attribute is nullable, and the allocation is split into company, branch and unit fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Veículo (placa).</summary>
    public class veiculo
    {
        [Key, Column(Order = 1)]
        public string placa { get; set; }

        public int? tipoveiculo { get; set; }
        public int? tipofrota { get; set; }
        public string proprietario { get; set; }
        public int? filial { get; set; }
        public int? empresalocado { get; set; }
        public int? filiallocado { get; set; }
        public int? unidadelocado { get; set; }
        public int? centrocusto { get; set; }
        public decimal? mediaconsumofabrica { get; set; }
    }
}
