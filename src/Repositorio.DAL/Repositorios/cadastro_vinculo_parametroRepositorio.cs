/*
 * Repository for cadastro_vinculo_parametro that relies entirely on RepositorioBase; the two
 * constructors differ only in whether a Contexto or a ProcedureLog is forwarded.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class cadastro_vinculo_parametroRepositorio : RepositorioBase<cadastro_vinculo_parametro>
    {
        public cadastro_vinculo_parametroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public cadastro_vinculo_parametroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
