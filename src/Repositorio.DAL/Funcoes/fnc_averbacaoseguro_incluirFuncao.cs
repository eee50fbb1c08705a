/*
 * Calls the database function fnc_averbacaoseguro_incluir with twelve integer arguments and
 * returns every row it yields.
 */
using System.Collections.Generic;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_averbacaoseguro_incluir: inclui a averbação de seguro dos documentos da faixa de números.</summary>
    public class fnc_averbacaoseguro_incluirFuncao : FuncaoBase<fnc_averbacaoseguro_incluir>
    {
        public fnc_averbacaoseguro_incluirFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public List<fnc_averbacaoseguro_incluir> Executar(int pEvento, int pTipoDocumento, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumeroInicial, int pNumeroFinal, int pCodigoUsuario, int pTipoInclusao)
        {
            // Arguments are positional, so their order here must match the function's parameter
            // list. Each int goes as a plain number and none can become NULL.
            return Chamar("fnc_averbacaoseguro_incluir", pEvento, pTipoDocumento, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumeroInicial, pNumeroFinal, pCodigoUsuario, pTipoInclusao);
        }
    }
}
