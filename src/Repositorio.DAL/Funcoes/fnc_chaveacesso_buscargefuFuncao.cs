using System.Linq;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_chaveacesso_buscargefu: grupo, empresa, filial e unidade do destinatário de uma chave de acesso.</summary>
    public class fnc_chaveacesso_buscargefuFuncao : FuncaoBase<fnc_chaveacesso_buscargefu>
    {
        public fnc_chaveacesso_buscargefuFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public fnc_chaveacesso_buscargefu Executar(string pChaveAcesso)
        {
            return Chamar("fnc_chaveacesso_buscargefu", pChaveAcesso).FirstOrDefault();
        }
    }
}
