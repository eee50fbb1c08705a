/*
 * Calls a remote synchronization endpoint with an HTTP GET for a numeric identifier and wraps the
 * outcome in a result object instead of throwing. On success, it stores the response body. On a
 * failure status, it logs a warning through the instance's log writer. On any exception, it builds
 * a message from the exception's text, inner exception and stack trace. Callers check erro before
 * reading jsonRetorno or mensagem.
 */
using System;
using System.Diagnostics;
using System.Web.Services;
using System.Net.Http;
using System.Globalization;
using System.Web;
using System.Xml.Serialization;
using System.Net.Mail;
using System.Threading.Tasks;
using Repositorio.DAL;
using Repositorio.Entidades;
using DrateVio.Tools.Helpers;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;

namespace Repositorio.Services.PelvivioXmlDistribuicao
{
    public class DratevioIWS
    {
        public async Task<retornoWSDratevioIWS> WebServiceDratevioIWS(long pID, string pUrlWS)
        {
            retornoWSDratevioIWS retornoWS = new retornoWSDratevioIWS();

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // 300000 ms is five minutes, well above HttpClient's default of 100 seconds; a
                    // slower reply raises a cancellation exception, which the catch below turns
                    // into an error result.
                    client.Timeout = TimeSpan.FromMilliseconds(300000);
                    HttpResponseMessage response = null;

                    // The base address is joined by plain concatenation, so pUrlWS must already
                    // end with a path separator or the service segment is glued onto its last
                    // segment.
                    String urlComp = pUrlWS + "Arquivo.svc/SincronizarArmazenamento/" + pID.ToString();
                    using (var request = new HttpRequestMessage(HttpMethod.Get, urlComp))
                    using (response = await client.SendAsync(request))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            retornoWS.erro = false;
                            retornoWS.jsonRetorno = await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            retornoWS.erro = true;
                            retornoWS.mensagem = String.Format("Não foi possível consumir o Web Service SincronizarArmazenamento - status code: {0}, ReasonPhrase: {1}, RequestMessage: {2}.", response.StatusCode, response.ReasonPhrase, response.RequestMessage);
                            // ToString() yields this class's full type name, so the log source
                            // reads as that name followed by the method name.
                            log.GravarLog(enuTipoLog.Warning, ToString() + ".WebServiceDratevioIWS", retornoWS.mensagem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                var message = ex.Message == null ? "" : ex.Message;
                var innerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                var stackTrace = ex.StackTrace == null ? "" : ex.StackTrace;

                // Exceptions are only recorded in the returned result, not written to the log as
                // the status-code failure is.
                retornoWS.erro = true;
                retornoWS.mensagem = 
                    String.Format("Message: {0}," + Environment.NewLine + " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}.", message, innerException, stackTrace);
            }

            return retornoWS;
        }
        public class retornoWSDratevioIWS
        {
            public Boolean erro { get; set; }
            public String mensagem { get; set; }
            public String jsonEnvio { get; set; }
            public String jsonRetorno { get; set; }
        }
        #region Logs Windows
        private static string EventoWindowsLog = "Pelvivio_XMLDistribuicaoService";
        private static string EventoWindowsFonte = "ServicoCopiaXMLDistribuicao";
        #endregion Logs Windows
        /// <summary>
        /// Each instance builds its own log writer from the two static event names above.
        /// </summary>
        LogIncluir log = new LogIncluir(enuCodigoServico.PelvivioRastreamento, EventoWindowsLog, EventoWindowsFonte, null);
    }
}
