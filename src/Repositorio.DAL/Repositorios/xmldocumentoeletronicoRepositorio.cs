using System;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class xmldocumentoeletronicoRepositorio : RepositorioBase<xmldocumentoeletronico>
    {
        public xmldocumentoeletronicoRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public xmldocumentoeletronicoRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>
        /// Inclui o XML importado. É emissão de terceiro (emissaoterceiro 1) quando o emissor é uma filial ativa,
        /// isto é, o documento foi emitido em nome da empresa fora do sistema; senão 2. Ainda não há cancelamento a processar.
        /// </summary>
        public void IncluirXmlDocumentoEletronico(xmldocumentoeletronico pXmlDocumentoEletronico)
        {
            object filial = Escalar("SELECT 1 FROM filial WHERE cnpj = @cnpj AND ativoinativo = 1 LIMIT 1", new NpgsqlParameter("cnpj", (object)pXmlDocumentoEletronico.cnpjcpfcodigoemissor ?? DBNull.Value));
            pXmlDocumentoEletronico.emissaoterceiro = filial == null ? 2 : 1;
            pXmlDocumentoEletronico.cancelardocumentoidee = 2;
            Adicionar(pXmlDocumentoEletronico);
            SaveAll();
        }
    }
}
