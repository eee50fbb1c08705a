using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_conhecimento_busca_numero: reserva a faixa de números do conhecimento a imprimir.</summary>
    public class fnc_conhecimento_busca_numeroFuncao : FuncaoBase<fnc_conhecimento_busca_numero>
    {
        public fnc_conhecimento_busca_numeroFuncao(Ctx pContexto) : base(pContexto)
        {
        }
    }
}
