using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_busca_dados_imprimir: dados de impressão (diferenciador, CNPJ e faixa de números) de um documento.</summary>
    public class fnc_busca_dados_imprimirFuncao : FuncaoBase<fnc_busca_dados_imprimir>
    {
        public fnc_busca_dados_imprimirFuncao(Ctx pContexto) : base(pContexto)
        {
        }
    }
}
