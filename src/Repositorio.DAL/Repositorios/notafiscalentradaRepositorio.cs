using System;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class notafiscalentradaRepositorio : RepositorioBase<notafiscalentrada>
    {
        public notafiscalentradaRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public notafiscalentradaRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Se não há nota fiscal de entrada do fornecedor com o número e a data de emissão (a nota simples pode ser importada).</summary>
        public bool checarDuplicidadeNotaSimples(int pGrupo, int pEmpresa, string pFornecedor, int pNumero, DateTime pDtEmissao)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Se não há nota fiscal de entrada do fornecedor com o número (a nota simples pode ser importada).</summary>
        public bool checarDuplicidadeNotaSimples(int pGrupo, int pEmpresa, string pFornecedor, int pNumero)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
