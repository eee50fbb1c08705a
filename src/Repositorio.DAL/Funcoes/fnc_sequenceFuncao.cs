/*
 * Calls fnc_sequence for a table and grupo/empresa/filial and returns its sequencia value.
 */
using System.Linq;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_sequence: próximo número da tabela para o grupo/empresa/filial.</summary>
    public class fnc_sequenceFuncao : FuncaoBase<fnc_sequence>
    {
        public fnc_sequenceFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public long Executar(string pTabela, int pGrupo, int pEmpresa, int pFilial)
        {
            // First throws InvalidOperationException when no row comes back, so the caller gets a
            // number or an exception.
            return Chamar("fnc_sequence", pTabela, pGrupo, pEmpresa, pFilial).First().sequencia;
        }
    }
}
