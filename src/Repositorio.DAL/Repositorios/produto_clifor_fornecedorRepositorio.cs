/*
 * Repository for produto_clifor_fornecedor that maps a supplier's origin product to the company's
 * product. buscaProdutoPorProdutoOrigem runs one parameterised scalar query by grupo, empresa,
 * supplier document and origin product, and returns the produto column as a nullable int.
 */
using System;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class produto_clifor_fornecedorRepositorio : RepositorioBase<produto_clifor_fornecedor>
    {
        public produto_clifor_fornecedorRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public produto_clifor_fornecedorRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Produto da empresa ligado ao produto de origem do fornecedor.</summary>
        public int? buscaProdutoPorProdutoOrigem(int pGrupo, int pEmpresa, int? pProdutoOrigem, string pFornecedor)
        {
            // A null supplier or origin product is sent as DBNull, and SQL '=' never matches NULL,
            // so no row is found. Any result that is not a boxed int, such as null or DBNull,
            // becomes null through the as int? cast.
            return Escalar("SELECT produto FROM produto_clifor_fornecedor WHERE grupo = @grupo AND empresa = @empresa AND cnpjcpfcodigo = @fornecedor AND produtoorigem = @produtoorigem",
                new NpgsqlParameter("grupo", pGrupo), new NpgsqlParameter("empresa", pEmpresa), new NpgsqlParameter("fornecedor", (object)pFornecedor ?? DBNull.Value),
                new NpgsqlParameter("produtoorigem", (object)pProdutoOrigem ?? DBNull.Value)) as int?;
        }
    }
}
