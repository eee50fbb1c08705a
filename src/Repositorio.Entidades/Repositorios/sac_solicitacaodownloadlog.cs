/*
 * Maps a log entry keyed by its own id and tied to a download request through
 * idsolicitacaodownload. idsolicitacaodownloaddoc can optionally narrow the entry to one requested
 * document.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Log de uma solicitação de download do SAC.</summary>
    public class sac_solicitacaodownloadlog
    {
        [Key, Column(Order = 1)]
        public long id { get; set; }

        public long idsolicitacaodownload { get; set; }
        public long? idsolicitacaodownloaddoc { get; set; }
        public int tipolog { get; set; }
        public string mensagem { get; set; }
        /// <summary>
        /// The read flag is stored as an int.
        /// </summary>
        public int lido { get; set; }
        public DateTime dtinc { get; set; }
    }
}
