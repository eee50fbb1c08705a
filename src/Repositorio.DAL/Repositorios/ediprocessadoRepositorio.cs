/*
 * Repository for ediprocessado with one existence check, used to tell whether an identification
 * has already been recorded.
 */
using System;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class ediprocessadoRepositorio : RepositorioBase<ediprocessado>
    {
        public ediprocessadoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public ediprocessadoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Se o intercâmbio com esta identificação já foi importado.</summary>
        public bool ediImportado(string pIdentificacao)
        {
            // SELECT EXISTS always returns a single boolean row, so Convert.ToBoolean yields true
            // for one or more matching rows and false for none.
            return Convert.ToBoolean(Escalar("SELECT EXISTS (SELECT 1 FROM ediprocessado WHERE identificacao = @identificacao)", new NpgsqlParameter("identificacao", pIdentificacao)));
        }
    }
}
