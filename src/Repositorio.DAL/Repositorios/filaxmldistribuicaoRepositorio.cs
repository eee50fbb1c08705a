/*
 * Gives filaxmldistribuicao the generic RepositorioBase access without custom queries; each
 * constructor forwards its Contexto or ProcedureLog to the base.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class filaxmldistribuicaoRepositorio : RepositorioBase<filaxmldistribuicao>
    {
        public filaxmldistribuicaoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public filaxmldistribuicaoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
