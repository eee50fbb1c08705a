/*
 * Exposes integracaoxmlemitidoterceiro_documento through RepositorioBase without extra queries or
 * state; either constructor passes its Contexto or ProcedureLog to the base unchanged.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class integracaoxmlemitidoterceiro_documentoRepositorio : RepositorioBase<integracaoxmlemitidoterceiro_documento>
    {
        public integracaoxmlemitidoterceiro_documentoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public integracaoxmlemitidoterceiro_documentoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
