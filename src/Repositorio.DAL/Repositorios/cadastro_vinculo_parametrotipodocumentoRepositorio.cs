/*
 * Gives cadastro_vinculo_parametrotipodocumento the inherited RepositorioBase operations and
 * nothing else; construction takes a Contexto or a ProcedureLog, and the argument goes straight to
 * the base.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class cadastro_vinculo_parametrotipodocumentoRepositorio : RepositorioBase<cadastro_vinculo_parametrotipodocumento>
    {
        public cadastro_vinculo_parametrotipodocumentoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public cadastro_vinculo_parametrotipodocumentoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
