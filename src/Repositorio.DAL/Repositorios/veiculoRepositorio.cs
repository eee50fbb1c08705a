/*
 * Repository for veiculo rows; it only forwards a Contexto or a ProcedureLog to RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class veiculoRepositorio : RepositorioBase<veiculo>
    {
        public veiculoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public veiculoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
