using System;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class moeda_cambioRepositorio : RepositorioBase<moeda_cambio>
    {
        public moeda_cambioRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public moeda_cambioRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Valor atual do câmbio da moeda padrão.</summary>
        public decimal buscaValorAtualMoedaPadrao()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
