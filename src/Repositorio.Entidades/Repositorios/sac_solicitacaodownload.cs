using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Solicitação de download de documentos feita pelo SAC.</summary>
    public class sac_solicitacaodownload
    {
        [Key, Column(Order = 1)]
        public long id { get; set; }

        public DateTime dtexpira { get; set; }
    }
}
