/*
 * Binds agendamentodelecaoregistro to RepositorioBase so the generic data access works for that
 * entity; it declares no queries or state of its own.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class agendamentodelecaoregistroRepositorio : RepositorioBase<agendamentodelecaoregistro>
    {
        public agendamentodelecaoregistroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        /// <summary>
        /// Entry point for callers that hold a ProcedureLog instead of a Contexto, passed on
        /// untouched.
        /// </summary>
        public agendamentodelecaoregistroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
