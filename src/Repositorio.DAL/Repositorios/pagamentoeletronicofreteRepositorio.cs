/*
 * Gives pagamentoeletronicofrete the inherited RepositorioBase operations and nothing else;
 * construction takes a Contexto or a ProcedureLog and passes it on.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class pagamentoeletronicofreteRepositorio : RepositorioBase<pagamentoeletronicofrete>
    {
        public pagamentoeletronicofreteRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public pagamentoeletronicofreteRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
