/*
 * Typed repository for aboutjetclass entities: all behaviour comes from
 * RepositorioBase<aboutjetclass>, and both constructors just hand their argument to the base.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class aboutjetclassRepositorio : RepositorioBase<aboutjetclass>
    {
        public aboutjetclassRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public aboutjetclassRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
