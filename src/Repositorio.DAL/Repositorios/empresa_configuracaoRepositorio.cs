/*
 * Exposes empresa_configuracao through the inherited RepositorioBase operations only; construction
 * takes a Contexto or a ProcedureLog and passes it to the base.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class empresa_configuracaoRepositorio : RepositorioBase<empresa_configuracao>
    {
        public empresa_configuracaoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public empresa_configuracaoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
