using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Configuração da geração de documentos a partir de XML emitido por terceiro.</summary>
    public class integracaoxmlemitidoterceiro_documento
    {
        [Key, Column(Order = 1)]
        public int id { get; set; }

        public int tipodocumento { get; set; }
        public int grupo { get; set; }
        public int empresa { get; set; }
        public int filial { get; set; }
        public int unidade { get; set; }
        public int usuarioemissor { get; set; }
    }
}
