/*
 * Maps a supplier product link keyed by grupo, empresa, cnpjcpfcodigo and produtoorigem, so each
 * supplier product code appears at most once per company. The class holds only the key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Produto do fornecedor ligado ao produto da empresa.</summary>
    public class produto_clifor_fornecedor
    {
        [Key, Column(Order = 1)]
        public int grupo { get; set; }

        [Key, Column(Order = 2)]
        public int empresa { get; set; }

        [Key, Column(Order = 3)]
        public string cnpjcpfcodigo { get; set; }

        [Key, Column(Order = 4)]
        public int produtoorigem { get; set; }
    }
}
