/*
 * Maps a registration row keyed only by the string cnpjcpfcodigo, with one integer flag column
 * stored as a non-nullable int.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Cadastro de cliente/fornecedor/proprietário (CNPJ, CPF ou código).</summary>
    public class cadastro
    {
        [Key, Column(Order = 1)]
        public string cnpjcpfcodigo { get; set; }

        public int tacequiparado { get; set; }
    }
}
