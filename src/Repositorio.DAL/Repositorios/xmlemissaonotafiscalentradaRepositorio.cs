/*
 * Repository for xmlemissaonotafiscalentrada rows; it declares just the two constructors, each
 * handing its single argument to RepositorioBase, so all data access is inherited.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class xmlemissaonotafiscalentradaRepositorio : RepositorioBase<xmlemissaonotafiscalentrada>
    {
        public xmlemissaonotafiscalentradaRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public xmlemissaonotafiscalentradaRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
