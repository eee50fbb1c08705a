/*
 * Holds a boolean retorno plus mensagem and condicao text; it has no logic.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_agendamentodelecaoregistro_montarcondicao
    {
        public bool retorno { get; set; }
        public string mensagem { get; set; }
        public string condicao { get; set; }
    }
}
