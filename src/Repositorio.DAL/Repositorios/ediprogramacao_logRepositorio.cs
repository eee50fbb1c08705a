/*
 * Repository for ediprogramacao_log entries that adds nothing to RepositorioBase; either
 * constructor forwards its Contexto or ProcedureLog argument.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class ediprogramacao_logRepositorio : RepositorioBase<ediprogramacao_log>
    {
        public ediprogramacao_logRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public ediprogramacao_logRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
