/*
 * Repository for notafiscalsimples_item rows that relies entirely on RepositorioBase; either
 * constructor forwards a Contexto or a ProcedureLog unchanged.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class notafiscalsimples_itemRepositorio : RepositorioBase<notafiscalsimples_item>
    {
        public notafiscalsimples_itemRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public notafiscalsimples_itemRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
