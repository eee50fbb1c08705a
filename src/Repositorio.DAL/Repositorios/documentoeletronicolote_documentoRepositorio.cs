/*
 * Typed repository for documentoeletronicolote_documento entries; all access is inherited, and
 * both constructors only forward a Contexto or a ProcedureLog to RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class documentoeletronicolote_documentoRepositorio : RepositorioBase<documentoeletronicolote_documento>
    {
        public documentoeletronicolote_documentoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public documentoeletronicolote_documentoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
