/*
 * Repository for produto_agrupamento whose one query, buscaDadosProduto, forwards grupo, empresa
 * and the nullable produto to the base Find method.
 */
using System;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class produto_agrupamentoRepositorio : RepositorioBase<produto_agrupamento>
    {
        public produto_agrupamentoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public produto_agrupamentoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Agrupamento contábil do produto.</summary>
        public produto_agrupamento buscaDadosProduto(int pGrupo, int pEmpresa, int? pProduto)
        {
            // Arguments go in the order grupo, empresa, produto, and a null pProduto is forwarded
            // as is.
            return Find(pGrupo, pEmpresa, pProduto);
        }
    }
}
