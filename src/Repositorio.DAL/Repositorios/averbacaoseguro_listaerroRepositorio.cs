/*
 * Exposes averbacaoseguro_listaerro through RepositorioBase without extra queries; both
 * constructors forward their single argument, a Contexto or a ProcedureLog, to the base unchanged.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class averbacaoseguro_listaerroRepositorio : RepositorioBase<averbacaoseguro_listaerro>
    {
        public averbacaoseguro_listaerroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public averbacaoseguro_listaerroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
