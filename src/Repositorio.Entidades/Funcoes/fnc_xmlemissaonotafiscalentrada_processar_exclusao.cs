/*
 * Holds an erro flag and a mensagem string, and nothing more.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_xmlemissaonotafiscalentrada_processar_exclusao
    {
        public bool erro { get; set; }
        public string mensagem { get; set; }
    }
}
