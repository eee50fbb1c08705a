/*
 * Repository for xmldownload rows, adding no members; construction from a Contexto or a
 * ProcedureLog goes straight to RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class xmldownloadRepositorio : RepositorioBase<xmldownload>
    {
        public xmldownloadRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public xmldownloadRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
