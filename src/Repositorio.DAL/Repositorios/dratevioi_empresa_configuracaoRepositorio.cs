/*
 * Wires dratevioi_empresa_configuracao into RepositorioBase for generic access; it declares no
 * queries, and each constructor hands its Contexto or ProcedureLog to the base.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class dratevioi_empresa_configuracaoRepositorio : RepositorioBase<dratevioi_empresa_configuracao>
    {
        public dratevioi_empresa_configuracaoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public dratevioi_empresa_configuracaoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
