/*
 * Typed repository for ediprogramacao rows; all behaviour is inherited from RepositorioBase, which
 * receives the Contexto or ProcedureLog unchanged.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class ediprogramacaoRepositorio : RepositorioBase<ediprogramacao>
    {
        public ediprogramacaoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public ediprogramacaoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
