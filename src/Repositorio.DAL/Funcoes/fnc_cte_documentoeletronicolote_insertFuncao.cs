using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_cte_documentoeletronicolote_insert: inclui o documento no lote de documentos eletrônicos.</summary>
    public class fnc_cte_documentoeletronicolote_insertFuncao : FuncaoBase<fnc_cte_documentoeletronicolote_insert>
    {
        public fnc_cte_documentoeletronicolote_insertFuncao(Ctx pContexto) : base(pContexto)
        {
        }
    }
}
