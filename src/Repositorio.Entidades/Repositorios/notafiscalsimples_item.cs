using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Item da nota fiscal simples.</summary>
    public class notafiscalsimples_item
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        [Key, Column(Order = 4)]
        public int unidade { get; set; }

        [Key, Column(Order = 5)]
        public int diferenciadorsequencia { get; set; }

        [Key, Column(Order = 6)]
        public int sequencia { get; set; }

        [Key, Column(Order = 7)]
        public int sequenciaitem { get; set; }

        public int? reduzido { get; set; }
        public int? centrocusto { get; set; }

        public virtual notafiscalsimples_item calculaValoresSemDesconto(pre_notafiscalsimples pPreNota, notafiscalsimples_item pItem, notafiscalsimples pNota, decimal pValorMoeda)
        {
            throw new NotImplementedException("issue 10");
        }

        public virtual notafiscalsimples_item calculaValoresComDesconto(pre_notafiscalsimples pPreNota, notafiscalsimples_item pItem, decimal pValorMoeda)
        {
            throw new NotImplementedException("issue 10");
        }

        public virtual notafiscalsimples_item TransformaPreItemEmNotaFiscalSimplesItem(notafiscalsimples_item pItem, pre_notafiscalsimples_item pPreItem, pre_notafiscalsimples pPreNota)
        {
            throw new NotImplementedException("issue 10");
        }

        public virtual notafiscalsimples_item buscaSequencia(notafiscalsimples_item pItem, notafiscalsimples pNota)
        {
            throw new NotImplementedException("issue 10");
        }

        public virtual notafiscalsimples_item atribuiValoresPadrao(notafiscalsimples_item pItem)
        {
            throw new NotImplementedException("issue 10");
        }

        public virtual notafiscalsimples_item atribuiValoresCadVinParamTipDoc(notafiscalsimples_item pItem, cadastro_vinculo_parametrotipodocumento pParametro)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
