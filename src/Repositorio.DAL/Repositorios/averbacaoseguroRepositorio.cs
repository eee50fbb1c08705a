using System;
using System.Collections.Generic;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class averbacaoseguroRepositorio : RepositorioBase<averbacaoseguro>
    {
        public averbacaoseguroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public averbacaoseguroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Averbações do manifesto ainda pendentes ou com erro.</summary>
        public IEnumerable<averbacaoseguro> averbacaoSeguroPendenteErroManifesto(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
