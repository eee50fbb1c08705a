/*
 * Maps a row keyed by five columns in Column Order: grupo, empresa, cnpjcpfcodigo, tipovinculo and
 * tipodocumento. notafiscalsimples_item.atribuiValoresCadVinParamTipDoc reads the nullable
 * pedagio-import defaults and copies each one only into an item field that is still null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Parâmetros do vínculo de um cadastro com a empresa por tipo de documento.</summary>
    public class cadastro_vinculo_parametrotipodocumento
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public string cnpjcpfcodigo { get; set; }

        [Key, Column(Order = 4)]
        public int tipovinculo { get; set; }

        [Key, Column(Order = 5)]
        public int tipodocumento { get; set; }

        /// <summary>
        /// The item-default copying in notafiscalsimples_item does not read formapagamento1.
        /// </summary>
        public int? formapagamento1 { get; set; }
        public int? produtopadraoimportacaopedagio { get; set; }
        public int? grupoprodutopadraoimportacaopedagio { get; set; }
        public int? subgrupoprodutopadraoimportacaopedagio { get; set; }
        public int? baseparaimportacaopedagio { get; set; }
        public int? reduzidoimportacaopedagio { get; set; }
        public int? centrocustoimportacaopedagio { get; set; }
    }
}
