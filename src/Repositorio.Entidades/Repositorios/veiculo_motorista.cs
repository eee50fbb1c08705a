/*
 * Maps a link between a vehicle and a driver. The whole row is its key, so under one grupo and
 * empresa a vehicle can link to many drivers and a driver to many vehicles, each pair only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Motorista ligado a um veículo.</summary>
    public class veiculo_motorista
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public string veiculo { get; set; }

        [Key, Column(Order = 4)]
        public string motorista { get; set; }
    }
}
