/*
 * Maps one row of settings held per unit and document type. The row is found by the five-part key
 * grupo, empresa, filial, unidade and tipodocumento, and the other columns are plain integers,
 * several of them nullable.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Parâmetros da unidade por tipo de documento.</summary>
    public class unidade_parametro
    {
        /// <summary>
        /// Column Order numbers the parts of the composite key from 1 to 5. Entity Framework needs
        /// these numbers when more than one property carries Key, so a new key part must get its
        /// own order.
        /// </summary>
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        [Key, Column(Order = 4)]
        public int unidade { get; set; }

        [Key, Column(Order = 5)]
        public int tipodocumento { get; set; }

        public int emitirdocumentoeletronico { get; set; }
        public int contingenciadocumentoeletronico { get; set; }
        public int? modalidadecontingencia { get; set; }
        public int? quantidadedocumentosloteemissaonormal { get; set; }
        public int? quantidadedocumentosloteemissaocontingencia { get; set; }
        public int utilizarseriedistinta { get; set; }
        public int? seriepadrao { get; set; }
        public int diferenciadornumeropadrao { get; set; }
        public int encerrarsetiveranterioremaberto { get; set; }
        public int imprimirafretamentoaposdocumento { get; set; }
        public int? condicaopagamento { get; set; }
    }
}
