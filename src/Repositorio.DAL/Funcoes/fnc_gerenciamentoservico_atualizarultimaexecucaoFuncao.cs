/*
 * Calls fnc_gerenciamentoservico_atualizarultimaexecucao for one service code, with an optional
 * date, and returns the first row.
 */
using System;
using System.Linq;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_gerenciamentoservico_atualizarultimaexecucao: registra a última execução do serviço (agora, se a data não vier).</summary>
    public class fnc_gerenciamentoservico_atualizarultimaexecucaoFuncao : FuncaoBase<fnc_gerenciamentoservico_atualizarultimaexecucao>
    {
        public fnc_gerenciamentoservico_atualizarultimaexecucaoFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public fnc_gerenciamentoservico_atualizarultimaexecucao Executar(long pCodigoServico, DateTime? pDataExecucao = null)
        {
            // An omitted date reaches the function as NULL. A given date goes as 'yyyy-MM-dd
            // HH:mm:ss.fff' with no time zone.
            return Chamar("fnc_gerenciamentoservico_atualizarultimaexecucao", pCodigoServico, pDataExecucao).FirstOrDefault();
        }
    }
}
