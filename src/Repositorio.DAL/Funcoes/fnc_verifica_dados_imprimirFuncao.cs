using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_verifica_dados_imprimir: confere se o documento pode ser impresso.</summary>
    public class fnc_verifica_dados_imprimirFuncao : FuncaoBase<fnc_verifica_dados_imprimir>
    {
        public fnc_verifica_dados_imprimirFuncao(Ctx pContexto) : base(pContexto)
        {
        }
    }
}
