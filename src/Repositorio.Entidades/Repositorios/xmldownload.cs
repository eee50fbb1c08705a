/*
 * Maps one access key queued for XML download per grupo, empresa and filial. The columns situacao,
 * mensagem and dtalt hold the outcome, and dtalt may be null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Chave de acesso de NF-e cujo XML deve ser baixado.</summary>
    public class xmldownload
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public int filial { get; set; }

        /// <summary>
        /// This is a string key part, so the same access key may appear once per filial.
        /// </summary>
        [Key, Column(Order = 4)]
        public string chaveacesso { get; set; }

        public int situacao { get; set; }
        public string mensagem { get; set; }
        public DateTime? dtalt { get; set; }
    }
}
