/*
 * Typed repository for gerenciamentorisco rows; no members are added, and construction from a
 * Contexto or ProcedureLog is handed to the base.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class gerenciamentoriscoRepositorio : RepositorioBase<gerenciamentorisco>
    {
        public gerenciamentoriscoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public gerenciamentoriscoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
