using System;
using System.Collections.Generic;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class manifestacaodestinatarioRepositorio : RepositorioBase<manifestacaodestinatario>
    {
        public manifestacaodestinatarioRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public manifestacaodestinatarioRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Documentos da manifestação do destinatário do grupo/empresa, incluídos a partir da data, dos quais se deve gerar a nota fiscal de entrada:
        /// o XML da NF-e está guardado (xmldocumentoeletronico) e a nota fiscal de entrada da chave ainda não existe.</summary>
        public IEnumerable<manifestacaodestinatario> BuscarDocumentoGerar(int pGrupo, int pEmpresa, DateTime pDtInicio)
        {
            return Consultar("SELECT m.* FROM manifestacaodestinatario m WHERE m.grupo = @grupo AND m.empresa = @empresa AND m.dtinc >= @dtinicio" +
                " AND EXISTS (SELECT 1 FROM xmldocumentoeletronico x WHERE x.chaveacesso = m.chaveacesso AND x.conteudoxml IS NOT NULL)" +
                " AND NOT EXISTS (SELECT 1 FROM notafiscalentrada n WHERE n.grupo = m.grupo AND n.empresa = m.empresa AND n.chaveacesso = m.chaveacesso)" +
                " ORDER BY m.filial, m.sequencia",
                new NpgsqlParameter("grupo", pGrupo), new NpgsqlParameter("empresa", pEmpresa), new NpgsqlParameter("dtinicio", pDtInicio));
        }
    }
}
