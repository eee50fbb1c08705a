/*
 * Writes one entry to a named system event log. The message is joined with the exception's
 * message, inner exception and stack trace, and the source is registered under the log on first
 * use. A static lock serializes the source check, the creation and the write across threads, and
 * any failure inside them falls back to a line on standard error instead of reaching the caller.
 */
using System;
using System.Diagnostics;

namespace Repositorio.Util
{
    /// <summary>Log de eventos do Windows; sob o Mono, MONO_EVENTLOG_TYPE=local:pasta grava as entradas em arquivos.</summary>
    public static class EventoWindows
    {
        private static readonly object oTrava = new object();

        public static void GravarEvento(string pLog, string pFonte, string pMensagem, EventLogEntryType pTipoEvento = EventLogEntryType.Information, Exception pException = null)
        {
            string mensagem = pMensagem;
            if (pException != null)
            {
                // Existing text keeps its own line; with a null or empty message, only the
                // exception details remain.
                mensagem = (String.IsNullOrEmpty(mensagem) ? "" : mensagem + Environment.NewLine) + String.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", pException.Message, pException.InnerException, pException.StackTrace);
            }
            try
            {
                lock (oTrava)
                {
                    if (!EventLog.SourceExists(pFonte))
                    {
                        EventLog.CreateEventSource(pFonte, pLog);
                    }
                    EventLog.WriteEntry(pFonte, mensagem ?? "", pTipoEvento);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[{0}] {1}/{2} {3}: {4} (evento não gravado: {5})", DateTime.Now, pLog, pFonte, pTipoEvento, mensagem, ex.Message);
            }
        }
    }
}
