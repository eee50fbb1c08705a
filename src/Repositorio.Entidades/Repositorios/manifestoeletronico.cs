/*
 * Maps an electronic manifest with the same seven-part key shape as manifesto, plus its own
 * tipodocumento and an optional tipodocumentoorigem. Batch number, access key, loading and
 * unloading country and state, and emitter type are nullable or strings, while situacaomdfe and
 * encerrarautomaticamente are required ints.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Manifesto eletrônico de documentos fiscais (MDF-e), tipodocumento 142.</summary>
    public class manifestoeletronico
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
        public int diferenciadornumero { get; set; }

        [Key, Column(Order = 6)]
        public int serie { get; set; }

        [Key, Column(Order = 7)]
        public int numero { get; set; }

        public int tipodocumento { get; set; }
        public int? tipodocumentoorigem { get; set; }
        /// <summary>
        /// Nullable; links the manifest to a batch number when one is stored.
        /// </summary>
        public long? numerolotemdfe { get; set; }
        public string chaveacessomdfe { get; set; }
        public string veiculo { get; set; }
        public int? tipoemitentemdfe { get; set; }
        public int? paiscarregamento { get; set; }
        public string ufcarregamento { get; set; }
        public int? paisdescarregamento { get; set; }
        public string ufdescarregamento { get; set; }
        public int situacaomdfe { get; set; }
        public int encerrarautomaticamente { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue, whereas dtcancelamento is null
        /// when no cancellation is stored.
        /// </summary>
        public DateTime dtinc { get; set; }
        public DateTime? dtcancelamento { get; set; }
        public int? codigousuario { get; set; }
    }
}
