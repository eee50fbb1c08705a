/*
 * Calls fnc_pef_mensagemauxiliar and reduces the result to one text.
 */
using System.Linq;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_pef_mensagemauxiliar: mensagem de retorno da administradora de PEF, com a explicação do código.</summary>
    public class fnc_pef_mensagemauxiliarFuncao : FuncaoBase<fnc_pef_mensagemauxiliar>
    {
        public fnc_pef_mensagemauxiliarFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public string Executar(int pAdministradoraPEF, string pCodigoMensagem, string pMensagem)
        {
            var linha = Chamar("fnc_pef_mensagemauxiliar", pAdministradoraPEF, pCodigoMensagem, pMensagem).FirstOrDefault();
            // Only the mensagem column of the first row is used. When there is no row, the result
            // is null.
            return linha == null ? null : linha.mensagem;
        }
    }
}
