using System;
using System.Collections.Generic;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class notafiscalservicoRepositorio : RepositorioBase<notafiscalservico>
    {
        public notafiscalservicoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public notafiscalservicoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Notas fiscais de serviço incluídas com o tipo de inclusão informado, a partir da data, que aguardam a troca do número provisório pelo definitivo.</summary>
        public IEnumerable<notafiscalservico> BuscarNFSeTipoInclusaoTrocarNumero(int pTipoInclusao, DateTime pDtInicio)
        {
            return Consultar("SELECT * FROM notafiscalservico WHERE tipoinclusao = @tipoinclusao AND numero > 1000000 AND dtinc >= @dtinicio ORDER BY grupo, empresa, filial, unidade, numero",
                new NpgsqlParameter("tipoinclusao", pTipoInclusao), new NpgsqlParameter("dtinicio", pDtInicio));
        }
    }
}
