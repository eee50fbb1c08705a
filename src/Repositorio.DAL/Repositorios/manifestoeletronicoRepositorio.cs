/*
 * Typed RepositorioBase for manifestoeletronico rows; it adds nothing, and each constructor hands
 * its Contexto or ProcedureLog to the base.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class manifestoeletronicoRepositorio : RepositorioBase<manifestoeletronico>
    {
        public manifestoeletronicoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public manifestoeletronicoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
