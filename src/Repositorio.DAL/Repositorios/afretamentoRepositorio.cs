/*
 * Repository of afretamento rows with no members of its own; every operation is inherited from
 * RepositorioBase, reached through either a Contexto or a ProcedureLog.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class afretamentoRepositorio : RepositorioBase<afretamento>
    {
        public afretamentoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public afretamentoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
