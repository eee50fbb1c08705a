/*
 * Typed RepositorioBase for empresa_parametro with no extra members; both constructors simply
 * forward a Contexto or a ProcedureLog.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class empresa_parametroRepositorio : RepositorioBase<empresa_parametro>
    {
        public empresa_parametroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public empresa_parametroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
