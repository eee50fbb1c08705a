using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_busca_faturas_documentos: faturas dos documentos de um número impresso.</summary>
    public class fnc_busca_faturas_documentosFuncao : FuncaoBase<fnc_busca_faturas_documentos>
    {
        public fnc_busca_faturas_documentosFuncao(Ctx pContexto) : base(pContexto)
        {
        }
    }
}
