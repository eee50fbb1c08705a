/*
 * Repository for tipoveiculo_centrocusto rows, built on RepositorioBase from either a Contexto or
 * a ProcedureLog, with no queries of its own.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class tipoveiculo_centrocustoRepositorio : RepositorioBase<tipoveiculo_centrocusto>
    {
        public tipoveiculo_centrocustoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public tipoveiculo_centrocustoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
