using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_troca_numeros_documentos_na_impressao: troca o número provisório pelo definitivo na impressão.</summary>
    public class fnc_troca_numeros_documentos_na_impressaoFuncao : FuncaoBase<fnc_troca_numeros_documentos_na_impressao>
    {
        public fnc_troca_numeros_documentos_na_impressaoFuncao(Ctx pContexto) : base(pContexto)
        {
        }
    }
}
