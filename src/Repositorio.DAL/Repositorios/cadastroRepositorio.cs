/*
 * Typed RepositorioBase for cadastro rows; no members are added, and either constructor simply
 * passes its Contexto or ProcedureLog to the base.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class cadastroRepositorio : RepositorioBase<cadastro>
    {
        public cadastroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public cadastroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
