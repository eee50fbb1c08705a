/*
 * Adds nothing to FuncaoBase, so callers pass fnc_agendamentodelecaoregistro_montarcondicao
 * arguments, already written as SQL literals, to the inherited ExecuteProc.
 */
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_agendamentodelecaoregistro_montarcondicao: condição de exclusão de um agendamento.</summary>
    public class fnc_agendamentodelecaoregistro_montarcondicaoFuncao : FuncaoBase<fnc_agendamentodelecaoregistro_montarcondicao>
    {
        public fnc_agendamentodelecaoregistro_montarcondicaoFuncao(Ctx pContexto) : base(pContexto)
        {
        }
    }
}
