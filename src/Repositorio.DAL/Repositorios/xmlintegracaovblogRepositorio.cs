/*
 * Repository for xmlintegracaovblog rows with no queries of its own, constructed from a Contexto
 * or a ProcedureLog passed through to RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class xmlintegracaovblogRepositorio : RepositorioBase<xmlintegracaovblog>
    {
        public xmlintegracaovblogRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public xmlintegracaovblogRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
