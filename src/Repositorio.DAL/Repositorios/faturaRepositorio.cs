/*
 * Repository for fatura rows; every operation is inherited, and the constructors just pass a
 * Contexto or ProcedureLog along.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class faturaRepositorio : RepositorioBase<fatura>
    {
        public faturaRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public faturaRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
