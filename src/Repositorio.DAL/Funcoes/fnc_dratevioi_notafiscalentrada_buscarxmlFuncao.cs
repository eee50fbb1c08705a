/*
 * Calls fnc_dratevioi_notafiscalentrada_buscarxml for a unit, access key, user, action and
 * sequence, and returns the first result row.
 */
using System.Linq;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_dratevioi_notafiscalentrada_buscarxml: gera a nota fiscal de entrada a partir do XML da chave de acesso.</summary>
    public class fnc_dratevioi_notafiscalentrada_buscarxmlFuncao : FuncaoBase<fnc_dratevioi_notafiscalentrada_buscarxml>
    {
        public fnc_dratevioi_notafiscalentrada_buscarxmlFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public fnc_dratevioi_notafiscalentrada_buscarxml Executar(int pGrupo, int pEmpresa, int pFilial, int pUnidade, string pChaveAcesso, int pCodigoUsuario, string pAcao, long pSequencia)
        {
            // The texts get doubled single quotes and pSequencia goes as a plain number. When
            // there are no rows, the result is null.
            return Chamar("fnc_dratevioi_notafiscalentrada_buscarxml", pGrupo, pEmpresa, pFilial, pUnidade, pChaveAcesso, pCodigoUsuario, pAcao, pSequencia).FirstOrDefault();
        }
    }
}
