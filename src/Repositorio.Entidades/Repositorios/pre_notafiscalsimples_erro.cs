/*
 * Maps one error of a pre-invoice, keyed by its own id. idnota is a non-key long, so several error
 * rows can share the same idnota.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Erro encontrado no processamento de uma pré-nota fiscal simples.</summary>
    public class pre_notafiscalsimples_erro
    {
        [Key, Column(Order = 1)]
        public long id { get; set; }

        public long idnota { get; set; }
        public int? tipo { get; set; }
        public int? codigo { get; set; }
        public string mensagem { get; set; }
    }
}
