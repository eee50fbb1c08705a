using System;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Funcoes;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class notafiscasimplesRepositorio : RepositorioBase<notafiscalsimples>
    {
        public notafiscasimplesRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public notafiscasimplesRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Próxima sequência de nota fiscal simples para a pré-nota.</summary>
        public int buscaProximaSequencia(pre_notafiscalsimples pPreNota)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Nota com os valores calculados depois da inclusão dos itens.</summary>
        public notafiscalsimples atualizaValoresAposInsercao(notafiscalsimples pNota, fnc_calcula_notaFiscalsimplesinterna pValoresInterna, fnc_calcula_notafiscalsimplesexterna pValoresExterna)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
