using System;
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
            throw new NotImplementedException("issue 10");
        }
    }
}
