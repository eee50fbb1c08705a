/*
 * Wraps one mensagem string and nothing else; it has no logic.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_verifica_dados_imprimir
    {
        public string mensagem { get; set; }
    }
}
