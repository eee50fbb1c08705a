using System;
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

        /// <summary>Inclui o XML importado.</summary>
        public void IncluirXmlDocumentoEletronico(xmldocumentoeletronico pXmlDocumentoEletronico)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
