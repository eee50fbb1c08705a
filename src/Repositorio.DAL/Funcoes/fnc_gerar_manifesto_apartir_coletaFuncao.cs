using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_gerar_manifesto_apartir_coleta: gera o manifesto (e o afretamento) a partir da coleta.</summary>
    public class fnc_gerar_manifesto_apartir_coletaFuncao : FuncaoBase<fnc_gerar_manifesto_apartir_coleta>
    {
        public fnc_gerar_manifesto_apartir_coletaFuncao(Ctx pContexto) : base(pContexto)
        {
        }
    }
}
