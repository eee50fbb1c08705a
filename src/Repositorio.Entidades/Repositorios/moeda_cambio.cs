/*
 * Maps an exchange-rate row keyed by moeda and dtcambio, so each currency has one row per exact
 * DateTime value, time included.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Câmbio de uma moeda numa data.</summary>
    public class moeda_cambio
    {
        [Key, Column(Order = 1)]
        public int moeda { get; set; }

        [Key, Column(Order = 2)]
        public DateTime dtcambio { get; set; }
    }
}
