/*
 * Asks the Averbacao web service to register the document identified by grupo, empresa and
 * sequencia. The answer, or any exception, is folded into a retornoaverbardocumento that tells the
 * caller whether to log and at which level.
 */
using Repositorio.Services.Maintenance.Enums;
using System;

namespace Repositorio.Services.Averbacao
{
    public class Averbacao
    {
        public class retornoaverbardocumento
        {
            public bool gravarlog { get; set; }
            public enuTipoLog tipolog { get; set; }
            public string rotina { get; set; }
            public string mensagem { get; set; }
        }

        public retornoaverbardocumento AverbarDocumento(string pUrlWebService, string pChaveAcessoWebService, int pGrupo, int pEmpresa, long pSequencia)
        {
            retornoaverbardocumento retorno = new retornoaverbardocumento();
            // ToString is not overridden, so this yields the full type name, giving
            // Repositorio.Services.Averbacao.Averbacao.AverbarDocumento.
            retorno.rotina = this.ToString() + ".AverbarDocumento";

            string cCabecalho = string.Format("Retorno do EDIWS método \"Averbacao.AverbarDocumento\" paramêtros({0},{1},{2},{3}): ", "xxx", pGrupo, pEmpresa, pSequencia);
            WS.Averbacao.Averbacao wsAverbacao = new WS.Averbacao.Averbacao();
            try
            {
                wsAverbacao.Url = pUrlWebService;
                WS.Averbacao.RetornoAverbacao retornoWS = wsAverbacao.AverbarDocumento(pChaveAcessoWebService, pGrupo, pEmpresa, pSequencia);
                // Only a reply flagged Erro asks for a log entry, at Warning level. A reply
                // without the flag comes back as Info with gravarlog false.
                retorno.gravarlog = retornoWS.Erro;
                retorno.tipolog = retornoWS.Erro ? enuTipoLog.Warning : enuTipoLog.Info;
                retorno.mensagem = cCabecalho + Environment.NewLine + retornoWS.Mensagem;
            }
            catch (Exception ex)
            {
                // A failed call always asks for a log at Error level, with the URL and the full
                // exception text.
                retorno.gravarlog = true;
                retorno.tipolog = enuTipoLog.Error;
                retorno.mensagem = string.Format("Url WebService: {0},", pUrlWebService) + Environment.NewLine + ex.ToString();
            }
            finally
            {
                // Runs on both paths, so the client is released even when the call throws.
                wsAverbacao.Dispose();
            }
            return retorno;
        }
    }
}
