using System;
using System.Collections.Generic;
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

        /// <summary>Documentos da manifestação do destinatário do grupo/empresa, a partir da data, dos quais se deve gerar a nota fiscal de entrada.</summary>
        public IEnumerable<manifestacaodestinatario> BuscarDocumentoGerar(int pGrupo, int pEmpresa, DateTime pDtInicio)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
