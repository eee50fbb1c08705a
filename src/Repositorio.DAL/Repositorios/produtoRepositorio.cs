/*
 * Repository for produto with no members of its own; both constructors pass their argument
 * unchanged to RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class produtoRepositorio : RepositorioBase<produto>
    {
        public produtoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public produtoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
