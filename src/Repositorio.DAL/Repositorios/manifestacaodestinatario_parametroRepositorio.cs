/*
 * Repository for manifestacaodestinatario_parametro with no members of its own; everything is
 * inherited from RepositorioBase, constructed from either a Contexto or a ProcedureLog.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class manifestacaodestinatario_parametroRepositorio : RepositorioBase<manifestacaodestinatario_parametro>
    {
        public manifestacaodestinatario_parametroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public manifestacaodestinatario_parametroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
