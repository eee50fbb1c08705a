/*
 * Repository for gerardocumentoautomatico that declares no queries of its own; the Contexto or
 * ProcedureLog given to either constructor goes straight to RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class gerardocumentoautomaticoRepositorio : RepositorioBase<gerardocumentoautomatico>
    {
        public gerardocumentoautomaticoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public gerardocumentoautomaticoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
