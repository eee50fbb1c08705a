/*
 * Generic repository for armazenamentosincronizacao; it adds no members, so reads and writes go
 * through RepositorioBase, built here from either a Contexto or a ProcedureLog.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class armazenamentosincronizacaoRepositorio : RepositorioBase<armazenamentosincronizacao>
    {
        public armazenamentosincronizacaoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public armazenamentosincronizacaoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
