/*
 * Maps an item row keyed by seven columns and holds the steps that build an item from a
 * pre_notafiscalsimples and its pre-item. Every method changes the pItem argument and returns that
 * same object; none of them touches this instance. Quantity and values come from one of the two
 * calcula methods. The copying method uses ?? so those computed figures survive, and fields still
 * null are filled afterwards from the parameter row and the defaults step.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Item da nota fiscal simples.</summary>
    public class notafiscalsimples_item
    {
        /// <summary>
        /// First of the seven key columns; Column Order sets each part's place in the composite
        /// key.
        /// </summary>
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        [Key, Column(Order = 4)]
        public int unidade { get; set; }

        /// <summary>
        /// buscaSequencia copies diferenciadorsequencia and sequencia from the note.
        /// </summary>
        [Key, Column(Order = 5)]
        public int diferenciadorsequencia { get; set; }

        [Key, Column(Order = 6)]
        public int sequencia { get; set; }

        [Key, Column(Order = 7)]
        public int sequenciaitem { get; set; }

        public int? reduzido { get; set; }
        public int? centrocusto { get; set; }
        /// <summary>
        /// atribuiValoresPadrao sets this to the current local time.
        /// </summary>
        public DateTime? dtinc { get; set; }
        public int? produto { get; set; }
        public int? grupoproduto { get; set; }
        public int? subgrupoproduto { get; set; }
        public int? tipocombustivel { get; set; }
        public int? bombacombustivel { get; set; }
        public int? basepara { get; set; }
        public string complementodescricaoproduto { get; set; }
        /// <summary>
        /// In the calcula methods, valortotal is rounded to 2 places and a derived valorunitario to
        /// 6.
        /// </summary>
        public decimal? quantidade { get; set; }
        public decimal? valorunitario { get; set; }
        public decimal? valortotal { get; set; }
        public decimal? valordesconto { get; set; }

        /// <summary>
        /// Item pelo valor cheio (quantidade x valor unitário, na moeda padrão); o desconto que o arquivo deu
        /// (valor cheio menos o valor total cobrado) fica na nota.
        /// </summary>
        public virtual notafiscalsimples_item calculaValoresSemDesconto(pre_notafiscalsimples pPreNota, notafiscalsimples_item pItem, notafiscalsimples pNota, decimal pValorMoeda)
        {
            // Quantity comes from pPreNota.quantidadetotalcombustivel, not from the pre-item.
            pItem.quantidade = pPreNota.quantidadetotalcombustivel;
            // The unit price is converted with pValorMoeda but not rounded, so it can keep more
            // than two decimals.
            pItem.valorunitario = pPreNota.valorunitario * pValorMoeda;
            // A null quantity or unit price gives a null product, which GetValueOrDefault turns
            // into 0. Math.Round rounds midpoints to even. Example: 10.5 × 5.899 = 61.9395, stored
            // as 61.94.
            pItem.valortotal = Math.Round((pItem.quantidade * pItem.valorunitario).GetValueOrDefault(), 2);
            // The item discount stays 0 because the difference is booked on the note.
            pItem.valordesconto = 0;
            // Note discount = full item value minus the rounded billed total. Example: full value
            // 61.94 and billed 60.00 × 1 give a discount of 1.94. If the billed total exceeds the
            // full value, the discount is negative.
            pNota.valordesconto = pItem.valortotal - Math.Round(pPreNota.valortotal.GetValueOrDefault() * pValorMoeda, 2);
            return pItem;
        }

        /// <summary>Item pelo valor total cobrado no arquivo (já com o desconto, na moeda padrão); o valor unitário sai dele.</summary>
        public virtual notafiscalsimples_item calculaValoresComDesconto(pre_notafiscalsimples pPreNota, notafiscalsimples_item pItem, decimal pValorMoeda)
        {
            pItem.quantidade = pPreNota.quantidadetotalcombustivel;
            // The billed total is converted to the default currency and rounded to 2 places; a
            // null total counts as 0.
            pItem.valortotal = Math.Round(pPreNota.valortotal.GetValueOrDefault() * pValorMoeda, 2);
            // The unit price is derived from the total and rounded to 6 places, with 0 when
            // quantity is 0. Example: 60.00 / 10.5 = 5.7142857…, stored as 5.714286. A null
            // quantity is not 0, so the division yields null and GetValueOrDefault gives 0.
            pItem.valorunitario = pItem.quantidade == 0 ? 0 : Math.Round((pItem.valortotal / pItem.quantidade).GetValueOrDefault(), 6);
            // The discount is already inside the total, so none is recorded on the item.
            pItem.valordesconto = 0;
            return pItem;
        }

        /// <summary>Produto, contabilização e descrição do item da pré-nota; quantidade e valores dele só onde o cálculo não os deu.</summary>
        public virtual notafiscalsimples_item TransformaPreItemEmNotaFiscalSimplesItem(notafiscalsimples_item pItem, pre_notafiscalsimples_item pPreItem, pre_notafiscalsimples pPreNota)
        {
            // Key parts come from the pre-note header. diferenciadorsequencia and sequencia are
            // left for buscaSequencia.
            pItem.grupo = pPreNota.grupo;
            pItem.empresa = pPreNota.empresa;
            pItem.filial = pPreNota.filial;
            pItem.unidade = pPreNota.unidade;
            pItem.sequenciaitem = pPreItem.sequenciaitem;
            // Product and accounting fields are overwritten even with null, which leaves them open
            // for atribuiValoresCadVinParamTipDoc to fill.
            pItem.produto = pPreItem.produto;
            pItem.grupoproduto = pPreItem.grupoproduto;
            pItem.subgrupoproduto = pPreItem.subgrupoproduto;
            pItem.tipocombustivel = pPreItem.tipocombustivel;
            pItem.bombacombustivel = pPreItem.bombacombustivel;
            pItem.basepara = pPreItem.basepara;
            pItem.reduzido = pPreItem.reduzido;
            pItem.centrocusto = pPreItem.centrocusto;
            pItem.complementodescricaoproduto = pPreItem.complementodescricaoproduto;
            // ?? keeps any quantity or value already on pItem, such as one set by a calcula
            // method; the pre-item's figures only fill nulls.
            pItem.quantidade = pItem.quantidade ?? pPreItem.quantidade;
            pItem.valorunitario = pItem.valorunitario ?? pPreItem.valorunitario;
            pItem.valortotal = pItem.valortotal ?? pPreItem.valortotal;
            // After either calcula method valordesconto is already 0, so the pre-item discount is
            // not used in that case.
            pItem.valordesconto = pItem.valordesconto ?? pPreItem.valordesconto;
            return pItem;
        }

        /// <summary>Diferenciador e sequência da nota no item.</summary>
        public virtual notafiscalsimples_item buscaSequencia(notafiscalsimples_item pItem, notafiscalsimples pNota)
        {
            // Copies whatever the note holds at call time, so the note's own sequence must be set
            // first for the item key to match.
            pItem.diferenciadorsequencia = pNota.diferenciadorsequencia;
            pItem.sequencia = pNota.sequencia;
            return pItem;
        }

        /// <summary>
        /// Defaults a missing discount and stamps the inclusion time.
        /// </summary>
        public virtual notafiscalsimples_item atribuiValoresPadrao(notafiscalsimples_item pItem)
        {
            // An existing discount is kept; only null becomes 0.
            pItem.valordesconto = pItem.valordesconto ?? 0;
            // Uses local time from DateTime.Now and overwrites any earlier dtinc.
            pItem.dtinc = DateTime.Now;
            return pItem;
        }

        /// <summary>Produto e contabilização padrão do cadastro por tipo de documento, onde o item não os tem.</summary>
        public virtual notafiscalsimples_item atribuiValoresCadVinParamTipDoc(notafiscalsimples_item pItem, cadastro_vinculo_parametrotipodocumento pParametro)
        {
            // Each field keeps the item's own value and takes the parameter default only when the
            // item's value is null. The fields are filled independently, so an item can end with a
            // mix of both sources. pParametro must not be null.
            pItem.produto = pItem.produto ?? pParametro.produtopadraoimportacaopedagio;
            pItem.grupoproduto = pItem.grupoproduto ?? pParametro.grupoprodutopadraoimportacaopedagio;
            pItem.subgrupoproduto = pItem.subgrupoproduto ?? pParametro.subgrupoprodutopadraoimportacaopedagio;
            pItem.basepara = pItem.basepara ?? pParametro.baseparaimportacaopedagio;
            pItem.reduzido = pItem.reduzido ?? pParametro.reduzidoimportacaopedagio;
            pItem.centrocusto = pItem.centrocusto ?? pParametro.centrocustoimportacaopedagio;
            return pItem;
        }
    }
}
