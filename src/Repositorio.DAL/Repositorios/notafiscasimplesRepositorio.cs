using System;
using Npgsql;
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
            return Convert.ToInt32(Escalar("SELECT COALESCE(max(sequencia), 0) + 1 FROM notafiscalsimples WHERE grupo = @grupo AND empresa = @empresa AND filial = @filial AND unidade = @unidade AND diferenciadorsequencia = @diferenciadorsequencia",
                new NpgsqlParameter("grupo", pPreNota.grupo), new NpgsqlParameter("empresa", pPreNota.empresa), new NpgsqlParameter("filial", pPreNota.filial),
                new NpgsqlParameter("unidade", pPreNota.unidade), new NpgsqlParameter("diferenciadorsequencia", pPreNota.diferenciadorsequencia.GetValueOrDefault())));
        }

        /// <summary>
        /// Nota com os valores calculados depois da inclusão dos itens: o consumo (interna); o desconto (o que a nota já tem
        /// mais o da pré-nota), o valor a pagar (externa) e o total, que é o valor a pagar mais o desconto.
        /// </summary>
        public notafiscalsimples atualizaValoresAposInsercao(notafiscalsimples pNota, fnc_calcula_notaFiscalsimplesinterna pValoresInterna, fnc_calcula_notafiscalsimplesexterna pValoresExterna)
        {
            pNota.kmpercorrido = pValoresInterna.kmpercorrido;
            pNota.mediaconsumo = pValoresInterna.mediaconsumo;
            pNota.percentualmediafabrica = pValoresInterna.percentualmediafabrica;
            pNota.valordesconto = pNota.valordesconto.GetValueOrDefault() + pValoresExterna.valordesconto;
            pNota.valorapagar = pValoresExterna.valorapagar;
            pNota.valortotal = pNota.valorapagar + pNota.valordesconto;
            return pNota;
        }
    }
}
