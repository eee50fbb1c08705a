/*
 * Calls fnc_conhecimento_importarxml_gerarcte with the unit, issuing user, access key and id, and
 * returns its first result row.
 */
using System.Linq;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_conhecimento_importarxml_gerarcte: gera o conhecimento a partir do XML de CT-e emitido por terceiro.</summary>
    public class fnc_conhecimento_importarxml_gerarcteFuncao : FuncaoBase<fnc_conhecimento_importarxml_gerarcte>
    {
        public fnc_conhecimento_importarxml_gerarcteFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public fnc_conhecimento_importarxml_gerarcte Executar(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pUsuarioEmissor, string pChaveAcesso, int pId)
        {
            // FirstOrDefault gives null when the function returns no rows. A null pChaveAcesso is
            // sent as SQL NULL.
            return Chamar("fnc_conhecimento_importarxml_gerarcte", pGrupo, pEmpresa, pFilial, pUnidade, pUsuarioEmissor, pChaveAcesso, pId).FirstOrDefault();
        }
    }
}
