/*
 * Repository for gerenciamentoservico_parametro relying wholly on RepositorioBase; the two
 * constructors differ only in forwarding a Contexto or a ProcedureLog.
 */
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class gerenciamentoservico_parametroRepositorio : RepositorioBase<gerenciamentoservico_parametro>
    {
        public gerenciamentoservico_parametroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public gerenciamentoservico_parametroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }
    }
}
