/*
 * Maps a simple invoice keyed by grupo, empresa, filial, unidade, diferenciadorsequencia and
 * sequencia, and builds its header from a pre_notafiscalsimples.
 * TransformaPreNotaEmNotaFiscalSimples writes into the nota passed in and returns that same
 * instance, so callers must supply an existing object and can keep using either reference.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Nota fiscal simples (abastecimento interno e CTF).</summary>
    public class notafiscalsimples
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

        /// <summary>
        /// The transformation does not set this, so the value already in pNota stays in the key.
        /// </summary>
        [Key, Column(Order = 6)]
        public int sequencia { get; set; }

        public decimal? marcador { get; set; }
        public int? tipodocumento { get; set; }
        public string fornecedor { get; set; }
        public long? numero { get; set; }
        public DateTime? dtemissao { get; set; }
        public DateTime? dtentrada { get; set; }
        public DateTime? dtinc { get; set; }
        public string veiculo { get; set; }
        public string cavalo { get; set; }
        public string motorista { get; set; }
        public int? condicaopagamento { get; set; }
        public int? formapagamento { get; set; }
        public decimal? kmpercorrido { get; set; }
        public decimal? mediaconsumo { get; set; }
        public decimal? percentualmediafabrica { get; set; }
        public decimal? valortotal { get; set; }
        public decimal? valordesconto { get; set; }
        public decimal? valorapagar { get; set; }

        /// <summary>Cabeçalho da nota a partir da pré-nota: chave (grupo, empresa, filial, unidade, diferenciador), documento, veículo e marcador.</summary>
        public virtual notafiscalsimples TransformaPreNotaEmNotaFiscalSimples(notafiscalsimples pNota, pre_notafiscalsimples pPreNota)
        {
            pNota.grupo = pPreNota.grupo;
            pNota.empresa = pPreNota.empresa;
            pNota.filial = pPreNota.filial;
            pNota.unidade = pPreNota.unidade;
            // The pre-note field is nullable but this key part is not; a null becomes 0.
            pNota.diferenciadorsequencia = pPreNota.diferenciadorsequencia.GetValueOrDefault();
            // Non-nullable pre-note fields such as tipodocumento, numero and the two dates widen
            // into nullable properties, so they are never null after the copy.
            pNota.tipodocumento = pPreNota.tipodocumento;
            pNota.fornecedor = pPreNota.fornecedor;
            pNota.numero = pPreNota.numero;
            pNota.dtemissao = pPreNota.dtemissao;
            pNota.dtentrada = pPreNota.dtentrada;
            // The inclusion time comes from the local clock at the call, not from the pre-note's
            // own dtinc.
            pNota.dtinc = DateTime.Now;
            pNota.veiculo = pPreNota.veiculo;
            // cavalo is the pre-note's unmapped property, so it carries whatever was set in memory
            // before the call.
            pNota.cavalo = pPreNota.cavalo;
            pNota.motorista = pPreNota.motorista;
            pNota.condicaopagamento = pPreNota.condicaopagamento;
            pNota.formapagamento = pPreNota.formapagamento;
            // Totals, km and consumption fields are not assigned, so pNota keeps its existing
            // values for them.
            pNota.marcador = pPreNota.marcador;
            return pNota;
        }
    }
}
