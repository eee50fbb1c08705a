/*
 * Holds a single conteudoxml string and has no other members or logic.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_documentoeletronico_exportarxml
    {
        public string conteudoxml { get; set; }
    }
}
