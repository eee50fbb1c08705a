/*
 * Calls fnc_integracaoxmlemitidoterceiro with the unit, issuing user, access key and id, and
 * returns the first result row.
 */
using System.Linq;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_integracaoxmlemitidoterceiro: gera o documento a partir do XML emitido por terceiro.</summary>
    public class fnc_integracaoxmlemitidoterceiro : FuncaoBase<fnc_integracaoxmlemitidoterceiro_retorno>
    {
        public fnc_integracaoxmlemitidoterceiro(Ctx pContexto) : base(pContexto)
        {
        }

        public fnc_integracaoxmlemitidoterceiro_retorno Executar(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pUsuarioEmissor, string pChaveAcesso, int pId)
        {
            // A null pChaveAcesso is sent as NULL. FirstOrDefault gives null when no row comes
            // back.
            return Chamar("fnc_integracaoxmlemitidoterceiro", pGrupo, pEmpresa, pFilial, pUnidade, pUsuarioEmissor, pChaveAcesso, pId).FirstOrDefault();
        }
    }
}
