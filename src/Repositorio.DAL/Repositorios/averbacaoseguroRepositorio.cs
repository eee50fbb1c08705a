/*
 * Repository for averbacaoseguro rows that, besides the inherited base operations, offers one
 * filtered lookup of the rows tied to a single document key.
 */
using System;
using System.Collections.Generic;
using Npgsql;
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
            // Only rows with tipodocumento 23 and situacao 1 or 3 match, and all seven key values
            // must be equal. Each value travels as a named Npgsql parameter, and ORDER BY
            // sequencia returns rows in sequence order, or an empty sequence when none match.
            return Consultar("SELECT * FROM averbacaoseguro WHERE tipodocumento = 23 AND situacao IN (1, 3) AND grupo = @grupo AND empresa = @empresa AND filialdocumento = @filial AND unidadedocumento = @unidade"
                + " AND diferenciadornumerodocumento = @diferenciadornumero AND seriedocumento = @serie AND numerodocumento = @numero ORDER BY sequencia",
                new NpgsqlParameter("grupo", pGrupo), new NpgsqlParameter("empresa", pEmpresa), new NpgsqlParameter("filial", pFilial), new NpgsqlParameter("unidade", pUnidade),
                new NpgsqlParameter("diferenciadornumero", pDiferenciadorNumero), new NpgsqlParameter("serie", pSerie), new NpgsqlParameter("numero", pNumero));
        }
    }
}
