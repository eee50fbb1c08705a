using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class conhecimentoRepositorio : RepositorioBase<conhecimento>
    {
        public conhecimentoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public conhecimentoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Conhecimentos incluídos com o tipo de inclusão informado, a partir da data, que aguardam a troca do número provisório pelo definitivo.</summary>
        public IEnumerable<conhecimento> BuscarCTePorTipoInclusaoTrocarNumero(int pTipoInclusao, DateTime pDtInicio)
        {
            return Consultar("SELECT * FROM conhecimento WHERE tipoinclusao = @tipoinclusao AND numero > 1000000 AND dtinc >= @dtinicio ORDER BY grupo, empresa, filial, unidade, numero",
                new NpgsqlParameter("tipoinclusao", pTipoInclusao), new NpgsqlParameter("dtinicio", pDtInicio));
        }

        /// <summary>Conhecimento de subcontratação ligado à chave de acesso do CT-e do contratante.</summary>
        public conhecimento BuscarCTeSubContratacao(string pChaveAcessoCTe)
        {
            return Consultar("SELECT * FROM conhecimento WHERE chaveacessoctecontratante = @chave AND chaveacessocte IS NOT NULL AND dtcancelamento IS NULL",
                new NpgsqlParameter("chave", pChaveAcessoCTe)).FirstOrDefault();
        }
    }
}
