/*
 * Maps one queued inbound NF-e access key. It holds separate states for generating and for
 * deleting the key, plus the requesting user, the inclusion time and a message.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Chave de acesso de NF-e de entrada a gerar ou excluir automaticamente.</summary>
    public class xmlemissaonotafiscalentrada
    {
        /// <summary>
        /// chaveacesso is not a key part, so the same access key may be queued more than once.
        /// </summary>
        [Key, Column(Order = 1)]
        public long sequencia { get; set; }

        public string chaveacesso { get; set; }
        public int codigousuario { get; set; }
        public DateTime dtinc { get; set; }
        public int situacaoemissao { get; set; }
        public int situacaoexcluir { get; set; }
        public string mensagem { get; set; }
    }
}
