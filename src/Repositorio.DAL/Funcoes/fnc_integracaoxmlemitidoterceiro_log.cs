/*
 * Calls fnc_integracaoxmlemitidoterceiro_log with a unit, access key and message, and returns
 * every row.
 */
using System.Collections.Generic;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_integracaoxmlemitidoterceiro_log: registra o erro da importação de um XML emitido por terceiro.</summary>
    public class fnc_integracaoxmlemitidoterceiro_log : FuncaoBase<fnc_integracaoxmlemitidoterceiro_log_retorno>
    {
        public fnc_integracaoxmlemitidoterceiro_log(Ctx pContexto) : base(pContexto)
        {
        }

        public List<fnc_integracaoxmlemitidoterceiro_log_retorno> Executar(int pGrupo, int pEmpresa, int pFilial, int? pUnidade, string pChaveAcesso, string pMensagem)
        {
            // A null pUnidade is sent as NULL. The message's single quotes are doubled before it
            // is embedded in the SQL text.
            return Chamar("fnc_integracaoxmlemitidoterceiro_log", pGrupo, pEmpresa, pFilial, pUnidade, pChaveAcesso, pMensagem);
        }
    }
}
