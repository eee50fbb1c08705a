/*
 * Calls fnc_documentoeletronico_exportarxml for one access key and returns every row it yields.
 */
using System.Collections.Generic;
using Repositorio.Entidades.Funcoes;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>fnc_documentoeletronico_exportarxml: XML do documento eletrônico (1 = autorização, 2 = cancelamento).</summary>
    public class fnc_documentoeletronico_exportarxmlFuncao : FuncaoBase<fnc_documentoeletronico_exportarxml>
    {
        public fnc_documentoeletronico_exportarxmlFuncao(Ctx pContexto) : base(pContexto)
        {
        }

        public List<fnc_documentoeletronico_exportarxml> Executar(int pTipoDocumento, string pChaveAcesso, int pTipo, long? pSequenciaEvento = null, string pFormato = null)
        {
            // Omitted optional arguments go as NULL. For example, Executar(1, chave, 2) ends in
            // "2, NULL, NULL)".
            return Chamar("fnc_documentoeletronico_exportarxml", pTipoDocumento, pChaveAcesso, pTipo, pSequenciaEvento, pFormato);
        }
    }
}
