/*
 * Typed repository for filial rows; all operations come from RepositorioBase, built from a
 * Contexto or a ProcedureLog.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class filialRepositorio : RepositorioBase<filial>
    {
        public filialRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public filialRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
