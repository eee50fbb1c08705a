using System;
using Npgsql;
using System.Collections.Generic;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class manifestoRepositorio : RepositorioBase<manifesto>
    {
        public manifestoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public manifestoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Manifestos incluídos com o tipo de inclusão informado, a partir da data, que aguardam a troca do número provisório pelo definitivo.</summary>
        public IEnumerable<manifesto> BuscarManifestoTipoInclusaoTrocarNumero(int pTipoInclusao, DateTime pDtInicio)
        {
            throw new NotImplementedException("issue 5");
        }

        /// <summary>Bloqueia, para a troca de número, os manifestos provisórios (número acima de um milhão) da unidade.</summary>
        public void BloquerManifestoMaiorUmMilhao(int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            throw new NotImplementedException("issue 5");
        }

        /// <summary>Motorista do último manifesto do veículo até a data informada.</summary>
        public string buscarMotorista(int pGrupo, int pEmpresa, string pVeiculo, DateTime pDtEmissao)
        {
            return Escalar("SELECT motorista FROM manifesto WHERE grupo = @grupo AND empresa = @empresa AND veiculo = @veiculo AND dtemissao <= @dtemissao AND motorista IS NOT NULL ORDER BY dtemissao DESC LIMIT 1",
                new NpgsqlParameter("grupo", pGrupo), new NpgsqlParameter("empresa", pEmpresa), new NpgsqlParameter("veiculo", (object)pVeiculo ?? DBNull.Value),
                new NpgsqlParameter("dtemissao", pDtEmissao)) as string;
        }
    }
}
