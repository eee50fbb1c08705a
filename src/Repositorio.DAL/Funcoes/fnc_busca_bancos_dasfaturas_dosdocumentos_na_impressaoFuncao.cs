using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_busca_bancos_dasfaturas_dosdocumentos_na_impressao: bancos das faturas dos documentos impressos.</summary>
    public class fnc_busca_bancos_dasfaturas_dosdocumentos_na_impressaoFuncao : FuncaoBase<fnc_busca_bancos_dasfaturas_dosdocumentos_na_impressao>
    {
        public fnc_busca_bancos_dasfaturas_dosdocumentos_na_impressaoFuncao(Ctx pContexto) : base(pContexto)
        {
        }
    }
}
