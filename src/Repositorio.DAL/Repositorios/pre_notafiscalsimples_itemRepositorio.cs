/*
 * Repository for pre_notafiscalsimples_item rows that adds no members; its two constructors hand
 * either a Contexto or a ProcedureLog straight to RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class pre_notafiscalsimples_itemRepositorio : RepositorioBase<pre_notafiscalsimples_item>
    {
        public pre_notafiscalsimples_itemRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public pre_notafiscalsimples_itemRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
