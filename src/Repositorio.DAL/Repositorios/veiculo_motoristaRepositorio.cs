/*
 * Repository for veiculo_motorista whose buscaMotorista returns one driver for a vehicle. It runs
 * its query through pTransacao.getContext() with ExecuteScalar instead of the repository's own
 * context, so callers must supply a Transacao.
 */
using System;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class veiculo_motoristaRepositorio : RepositorioBase<veiculo_motorista>
    {
        public veiculo_motoristaRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public veiculo_motoristaRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Motorista ligado ao veículo.</summary>
        public string buscaMotorista(Transacao pTransacao, int pGrupo, int pEmpresa, string pVeiculo)
        {
            // When a vehicle has several drivers, ORDER BY motorista LIMIT 1 picks the lowest
            // value. No row, a NULL column, or a null pVeiculo sent as DBNull all end as null
            // through as string.
            return pTransacao.getContext().Executar("SELECT motorista FROM veiculo_motorista WHERE grupo = @grupo AND empresa = @empresa AND veiculo = @veiculo ORDER BY motorista LIMIT 1",
                c => c.ExecuteScalar(), new NpgsqlParameter("grupo", pGrupo), new NpgsqlParameter("empresa", pEmpresa), new NpgsqlParameter("veiculo", (object)pVeiculo ?? DBNull.Value)) as string;
        }
    }
}
