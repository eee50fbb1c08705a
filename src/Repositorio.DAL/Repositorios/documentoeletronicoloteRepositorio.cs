/*
 * Repository for documentoeletronicolote with no members of its own; everything is inherited from
 * RepositorioBase, constructed from a Contexto or a ProcedureLog.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class documentoeletronicoloteRepositorio : RepositorioBase<documentoeletronicolote>
    {
        public documentoeletronicoloteRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public documentoeletronicoloteRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
