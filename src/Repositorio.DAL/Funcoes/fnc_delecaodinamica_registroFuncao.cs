using System.Linq;
using Repositorio.DAL.Contexto;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_delecaodinamica_registro: exclui da tabela os registros mais antigos que o prazo de permanência.</summary>
    public class fnc_delecaodinamica_registroFuncao : FuncaoBase<fnc_delecaodinamica_registro>
    {
        public fnc_delecaodinamica_registroFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public fnc_delecaodinamica_registro Executar(string pNomeTabela, string pCampoDataFiltro, int pQtdDiaPermanece, int pQtdDelecaoRegistro, string pCondicao, bool pExecutar)
        {
            // o chamador já dobra as aspas da condição: ela entra no literal como veio
            return ExecuteProc("fnc_delecaodinamica_registro", Mapeador.Literal(pNomeTabela), Mapeador.Literal(pCampoDataFiltro), Mapeador.Literal(pQtdDiaPermanece),
                Mapeador.Literal(pQtdDelecaoRegistro), pCondicao == null ? "NULL" : "'" + pCondicao + "'", Mapeador.Literal(pExecutar)).FirstOrDefault();
        }

        // VACUUM não roda dentro de um bloco de transação: vai na conexão do contexto, onde o chamador não abre transação
        public void ExecutarVacuumANALYZE(string pNomeTabela)
        {
            oContexto.ExecutarComando("VACUUM ANALYZE " + pNomeTabela);
        }

        public void ExecutarVacuumFULL(string pNomeTabela)
        {
            oContexto.ExecutarComando("VACUUM FULL " + pNomeTabela);
        }

        public void ExecutarREINDEX(string pNomeTabela)
        {
            oContexto.ExecutarComando("REINDEX TABLE " + pNomeTabela);
        }
    }
}
