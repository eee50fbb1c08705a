/*
 * Maps a cost center per vehicle type and location, keyed by tipoveiculo, empresalocado,
 * filiallocado and unidadelocado. centrocusto is nullable, so a key combination may exist without
 * a cost center.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Centro de custo por tipo de veículo e local do veículo.</summary>
    public class tipoveiculo_centrocusto
    {
        [Key, Column(Order = 1)]
        public int tipoveiculo { get; set; }

        [Key, Column(Order = 2)]
        public int empresalocado { get; set; }

        [Key, Column(Order = 3)]
        public int filiallocado { get; set; }

        [Key, Column(Order = 4)]
        public int unidadelocado { get; set; }

        public int? centrocusto { get; set; }
    }
}
