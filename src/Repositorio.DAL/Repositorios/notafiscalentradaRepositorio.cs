using System;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class notafiscalentradaRepositorio : RepositorioBase<notafiscalentrada>
    {
        public notafiscalentradaRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public notafiscalentradaRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Se não há nota fiscal de entrada do fornecedor com o número e a data de emissão (a nota simples pode ser importada).</summary>
        public bool checarDuplicidadeNotaSimples(int pGrupo, int pEmpresa, string pFornecedor, int pNumero, DateTime pDtEmissao)
        {
            return !Convert.ToBoolean(Escalar("SELECT EXISTS (SELECT 1 FROM notafiscalentrada WHERE grupo = @grupo AND empresa = @empresa AND cnpjcpfcodigoemissor = @fornecedor AND numero = @numero AND dtemissao::date = @dtemissao::date)",
                new NpgsqlParameter("grupo", pGrupo), new NpgsqlParameter("empresa", pEmpresa), new NpgsqlParameter("fornecedor", (object)pFornecedor ?? DBNull.Value),
                new NpgsqlParameter("numero", pNumero), new NpgsqlParameter("dtemissao", pDtEmissao)));
        }

        /// <summary>Se não há nota fiscal de entrada do fornecedor com o número (a nota simples pode ser importada).</summary>
        public bool checarDuplicidadeNotaSimples(int pGrupo, int pEmpresa, string pFornecedor, int pNumero)
        {
            return !Convert.ToBoolean(Escalar("SELECT EXISTS (SELECT 1 FROM notafiscalentrada WHERE grupo = @grupo AND empresa = @empresa AND cnpjcpfcodigoemissor = @fornecedor AND numero = @numero)",
                new NpgsqlParameter("grupo", pGrupo), new NpgsqlParameter("empresa", pEmpresa), new NpgsqlParameter("fornecedor", (object)pFornecedor ?? DBNull.Value),
                new NpgsqlParameter("numero", pNumero)));
        }
    }
}
