/*
 * Binds gerardocumentoautomatico_valepedagio to RepositorioBase so the inherited operations apply
 * to it; both constructors only forward their single argument, a Contexto or a ProcedureLog.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class gerardocumentoautomatico_valepedagioRepositorio : RepositorioBase<gerardocumentoautomatico_valepedagio>
    {
        public gerardocumentoautomatico_valepedagioRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public gerardocumentoautomatico_valepedagioRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
