/*
 * Repository for tipodocumento rows; it adds nothing to RepositorioBase beyond constructors taking
 * a Contexto or a ProcedureLog.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class tipodocumentoRepositorio : RepositorioBase<tipodocumento>
    {
        public tipodocumentoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public tipodocumentoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
