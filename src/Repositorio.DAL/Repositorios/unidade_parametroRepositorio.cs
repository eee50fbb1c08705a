/*
 * Repository for unidade_parametro rows; both constructors forward unchanged to RepositorioBase,
 * which supplies everything the class can do.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class unidade_parametroRepositorio : RepositorioBase<unidade_parametro>
    {
        public unidade_parametroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public unidade_parametroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
