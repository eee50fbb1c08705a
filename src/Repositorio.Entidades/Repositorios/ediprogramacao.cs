/*
 * Maps one EDI import schedule, keyed only by sequencia. It holds the company location, the
 * partner cnpjcpfcodigo, the importing user and three directory paths.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Agenda de importação EDI.</summary>
    public class ediprogramacao
    {
        [Key, Column(Order = 1)]
        public long sequencia { get; set; }

        public int ativoinativo { get; set; }
        public int tipoimportacao { get; set; }
        public int codigoedi { get; set; }
        public int grupo { get; set; }
        public int empresa { get; set; }
        public int filial { get; set; }
        public int unidade { get; set; }
        public string cnpjcpfcodigo { get; set; }
        public int usuarioimportacao { get; set; }
        /// <summary>
        /// Directory paths stored as plain strings; nothing in this class checks that they exist or
        /// are well formed.
        /// </summary>
        public string diretorioorigemimportacao { get; set; }
        public string diretoriobackup { get; set; }
        public string diretoriodestino { get; set; }
    }
}
