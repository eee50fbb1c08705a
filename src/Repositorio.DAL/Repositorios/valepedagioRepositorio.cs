/*
 * Repository for valepedagio rows with no members besides the two constructors that pass a
 * Contexto or ProcedureLog to RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class valepedagioRepositorio : RepositorioBase<valepedagio>
    {
        public valepedagioRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public valepedagioRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
