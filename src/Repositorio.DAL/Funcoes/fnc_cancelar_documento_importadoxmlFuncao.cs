using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_cancelar_documento_importadoxml: cancela o documento gerado de um XML importado.</summary>
    public class fnc_cancelar_documento_importadoxmlFuncao : FuncaoBase<fnc_cancelar_documento_importadoxml>
    {
        public fnc_cancelar_documento_importadoxmlFuncao(Ctx pContexto) : base(pContexto)
        {
        }
    }
}
