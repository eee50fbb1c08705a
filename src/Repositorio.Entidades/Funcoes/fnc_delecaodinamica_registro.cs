/*
 * Result shape: a boolean retorno, a mensagem text and a long linhasafetadas count.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_delecaodinamica_registro
    {
        public bool retorno { get; set; }
        public string mensagem { get; set; }
        public long linhasafetadas { get; set; }
    }
}
