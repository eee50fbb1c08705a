/*
 * Repository for sac_solicitacaodownloadlog rows; it declares only the two pass-through
 * constructors, so every query and save it offers is inherited from RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class sac_solicitacaodownloadlogRepositorio : RepositorioBase<sac_solicitacaodownloadlog>
    {
        public sac_solicitacaodownloadlogRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public sac_solicitacaodownloadlogRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
