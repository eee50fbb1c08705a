/*
 * Calls fnc_xmlemissaonotafiscalentrada_processar_exclusao for a user and a sequence, and returns
 * the first result row.
 */
using System.Linq;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_xmlemissaonotafiscalentrada_processar_exclusao: exclui a nota fiscal de entrada gerada pela fila.</summary>
    public class fnc_xmlemissaonotafiscalentrada_processar_exclusaoFuncao : FuncaoBase<fnc_xmlemissaonotafiscalentrada_processar_exclusao>
    {
        public fnc_xmlemissaonotafiscalentrada_processar_exclusaoFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public fnc_xmlemissaonotafiscalentrada_processar_exclusao Executar(int pCodigoUsuario, long pSequencia)
        {
            // Both arguments go as plain numbers. FirstOrDefault gives null when the function
            // returns no rows.
            return Chamar("fnc_xmlemissaonotafiscalentrada_processar_exclusao", pCodigoUsuario, pSequencia).FirstOrDefault();
        }
    }
}
