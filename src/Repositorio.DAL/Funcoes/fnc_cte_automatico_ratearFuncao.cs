/*
 * Calls fnc_cte_automatico_ratear for one document, identified by type, unit, differentiator,
 * series and number, and returns all result rows.
 */
using System.Collections.Generic;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_cte_automatico_ratear: rateia o documento e devolve os documentos cujo número deve ser trocado.</summary>
    public class fnc_cte_automatico_ratearFuncao : FuncaoBase<fnc_cte_automatico_ratear>
    {
        public fnc_cte_automatico_ratearFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public List<fnc_cte_automatico_ratear> Executar(int pTipoDocumento, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero, int pCodigoUsuario)
        {
            // Nine integer literals are sent in fixed positional order, and none can be NULL
            // because all are non-nullable ints.
            return Chamar("fnc_cte_automatico_ratear", pTipoDocumento, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, pCodigoUsuario);
        }
    }
}
