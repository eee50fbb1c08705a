using System;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class pre_notafiscalsimples_erroRepositorio : RepositorioBase<pre_notafiscalsimples_erro>
    {
        public pre_notafiscalsimples_erroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public pre_notafiscalsimples_erroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Registra um erro da pré-nota.</summary>
        public void insereErro(string pMensagem, int pIdNota, int pTipo, int pCodigo)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Apaga os erros registrados da pré-nota.</summary>
        public void excluiErro(long pIdNota)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
