using System;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class moeda_cambioRepositorio : RepositorioBase<moeda_cambio>
    {
        /// <summary>A moeda padrão: a 1, que a importação das pré-notas grava em moedautilizada.</summary>
        private const int cMoedaPadrao = 1;

        public moeda_cambioRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public moeda_cambioRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Valor atual do câmbio da moeda padrão (o último até hoje); sem câmbio registrado, 1.</summary>
        public decimal buscaValorAtualMoedaPadrao()
        {
            return Escalar("SELECT valor FROM moeda_cambio WHERE moeda = @moeda AND dtcambio <= current_date AND valor IS NOT NULL ORDER BY dtcambio DESC LIMIT 1",
                new NpgsqlParameter("moeda", cMoedaPadrao)) as decimal? ?? 1;
        }
    }
}
