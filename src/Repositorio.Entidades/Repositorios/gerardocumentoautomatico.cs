/*
 * Maps one stored row with data annotations: a long key, required integer codes, optional
 * numbering fields, the issuing user, a status and a timestamp.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Pedido de geração automática de documento.</summary>
    public class gerardocumentoautomatico
    {
        /// <summary>
        /// Order = 1 sets this column's position in key ordering; it is the only property marked
        /// [Key].
        /// </summary>
        [Key, Column(Order = 1)]
        public long sequencia { get; set; }

        public int tipodocumento { get; set; }
        public int grupo { get; set; }
        public int empresa { get; set; }
        public int filial { get; set; }
        public int unidade { get; set; }
        /// <summary>
        /// These four fields are nullable, so a request may omit them.
        /// </summary>
        public int? diferenciadornumero { get; set; }
        public int? serie { get; set; }
        public int? numero { get; set; }
        public int? agrupador { get; set; }
        public int usuariocodigoemissor { get; set; }
        /// <summary>Rotina pedida (enuRotinaEmissaoAutomatica).</summary>
        public int? rotina { get; set; }
        /// <summary>1 = pendente, 2 = gerado, 3 = erro (gravada pela função da rotina).</summary>
        public int situacao { get; set; }
        /// <summary>
        /// Being a non-nullable DateTime, it holds DateTime.MinValue unless assigned.
        /// </summary>
        public DateTime dtinc { get; set; }
    }
}
