/*
 * Typed repository for integracaoxmlemitidoterceiro_xml rows; all access is inherited, and both
 * constructors only forward a Contexto or a ProcedureLog to RepositorioBase.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class integracaoxmlemitidoterceiro_xmlRepositorio : RepositorioBase<integracaoxmlemitidoterceiro_xml>
    {
        public integracaoxmlemitidoterceiro_xmlRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public integracaoxmlemitidoterceiro_xmlRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
