using System;
using System.Collections.Generic;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class notafiscalsaidaRepositorio : RepositorioBase<notafiscalsaida>
    {
        public notafiscalsaidaRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public notafiscalsaidaRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Notas fiscais de saída incluídas com o tipo de inclusão informado, a partir da data, que aguardam a troca do número provisório pelo definitivo.</summary>
        public IEnumerable<notafiscalsaida> BuscarNFePorTipoInclusaoTrocarNumero(int pTipoInclusao, DateTime pDtInicio)
        {
            return Consultar("SELECT * FROM notafiscalsaida WHERE tipoinclusao = @tipoinclusao AND numero > 1000000 AND dtinc >= @dtinicio ORDER BY grupo, empresa, filial, unidade, numero",
                new NpgsqlParameter("tipoinclusao", pTipoInclusao), new NpgsqlParameter("dtinicio", pDtInicio));
        }
    }
}
