using System;
using System.Linq;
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
            return Chamar("fnc_delecaodinamica_registro", pNomeTabela, pCampoDataFiltro, pQtdDiaPermanece, pQtdDelecaoRegistro, pCondicao, pExecutar).FirstOrDefault();
        }

        public void ExecutarVacuumANALYZE(string pNomeTabela)
        {
            throw new NotImplementedException("issue 4");
        }

        public void ExecutarVacuumFULL(string pNomeTabela)
        {
            throw new NotImplementedException("issue 4");
        }

        public void ExecutarREINDEX(string pNomeTabela)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
