/*
 * Maps one table row keyed by a single long sequencia. The ativoinativo flag, the seven weekday
 * switches and the vacuum and reindex switches are ints, not bools, so their accepted values are
 * set by the data, not by this class. Both execution hours are full DateTime values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Agendamento da limpeza periódica de uma tabela (CleanService).</summary>
    public class agendamentodelecaoregistro
    {
        /// <summary>
        /// Single-part key; Order 1 is the only key column.
        /// </summary>
        [Key, Column(Order = 1)]
        public long sequencia { get; set; }

        public int ativoinativo { get; set; }
        public int executardomingo { get; set; }
        public int executarsegunda { get; set; }
        public int executarterca { get; set; }
        public int executarquarta { get; set; }
        public int executarquinta { get; set; }
        public int executarsexta { get; set; }
        public int executarsabado { get; set; }
        public DateTime hrexecucaoinicial { get; set; }
        public DateTime hrexecucaofinal { get; set; }
        public string nometabela { get; set; }
        public string campodatafiltro { get; set; }
        /// <summary>
        /// qtddiapermanece and qtddelecaoregistro are plain ints with no range checks here.
        /// </summary>
        public int qtddiapermanece { get; set; }
        public int qtddelecaoregistro { get; set; }
        public int executarvacuumanalyze { get; set; }
        public int executarvacuumfull { get; set; }
        public int executarreindex { get; set; }
    }
}
