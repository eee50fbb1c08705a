/*
 * Holds a single mensagem string; it has no other members or logic.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_pef_mensagemauxiliar
    {
        public string mensagem { get; set; }
    }
}
