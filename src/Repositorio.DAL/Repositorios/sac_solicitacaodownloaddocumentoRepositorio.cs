/*
 * Repository for sac_solicitacaodownloaddocumento rows with nothing of its own beyond two
 * constructors, one taking a Contexto and one a ProcedureLog, each forwarded to RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class sac_solicitacaodownloaddocumentoRepositorio : RepositorioBase<sac_solicitacaodownloaddocumento>
    {
        public sac_solicitacaodownloaddocumentoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public sac_solicitacaodownloaddocumentoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
