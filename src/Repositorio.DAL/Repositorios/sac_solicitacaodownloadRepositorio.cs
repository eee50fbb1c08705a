/*
 * Repository for sac_solicitacaodownload rows; all behaviour comes from RepositorioBase, reached
 * through a Contexto or a ProcedureLog constructor.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class sac_solicitacaodownloadRepositorio : RepositorioBase<sac_solicitacaodownload>
    {
        public sac_solicitacaodownloadRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public sac_solicitacaodownloadRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
