/*
 * Maps one configuration for importing third-party XML through a web service, keyed by an int id.
 * It holds the company location, environment, login fields and an optional specific query date.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Configuração da importação de XML emitido por terceiro por web service.</summary>
    public class integracaoxmlemitidoterceiro_xml
    {
        [Key, Column(Order = 1)]
        public int id { get; set; }

        public int tipointegracao { get; set; }
        public int ativo { get; set; }
        public int ambienteemissao { get; set; }
        public int grupo { get; set; }
        public int empresa { get; set; }
        public int filial { get; set; }
        /// <summary>
        /// An int flag paired with dtdataespecifica, which is nullable and so may be absent.
        /// </summary>
        public int consultardataespecifica { get; set; }
        public DateTime? dtdataespecifica { get; set; }
        public string idsessao { get; set; }
        public string usuario { get; set; }
        public string senha { get; set; }
    }
}
