/*
 * Typed repository for planoconta_habilitado_centrocusto rows; no queries are declared here, so
 * all access is inherited, and both constructors forward a Contexto or a ProcedureLog to the base.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class planoconta_habilitado_centrocustoRepositorio : RepositorioBase<planoconta_habilitado_centrocusto>
    {
        public planoconta_habilitado_centrocustoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public planoconta_habilitado_centrocustoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
