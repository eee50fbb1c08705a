/*
 * Writes service log rows to the database. Every public overload reduces its arguments to one of
 * two private builders: Gravar for logservico, or GravarDocumentoAutomatico for
 * gerardocumentoautomatico_log. Each builder turns its values into Npgsql parameters through
 * Parametro and hands the INSERT to Executar. Executar picks the connection and reports insert
 * failures to the Windows event log named at construction instead of rethrowing them. The four
 * readonly fields are set once in the constructor and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Util;

namespace Repositorio.Services.Maintenance
{
    /// <summary>
    /// Log dos serviços: cada GravarLog grava uma linha em logservico; GravarLogDocumentoAutomatico grava em
    /// gerardocumentoautomatico_log. Usa a conexão do contexto quando não há transação aberta nela (o log não
    /// pode sumir num rollback nem falhar numa transação abortada); senão, e sem contexto, uma conexão própria.
    /// </summary>
    public class LogIncluir
    {
        /// <summary>
        /// Written as codigoservico into every logservico row this instance produces.
        /// </summary>
        private readonly enuCodigoServico eCodigoServico;
        /// <summary>
        /// This event log and the source below are used only when a log insert itself fails inside
        /// Executar.
        /// </summary>
        private readonly string cEventoWindowsLog;
        private readonly string cEventoWindowsFonte;
        /// <summary>
        /// May be null, in which case Executar opens a new Contexto for each insert.
        /// </summary>
        private readonly Contexto oContexto;

        public LogIncluir(enuCodigoServico pCodigoServico, string pEventoWindowsLog, string pEventoWindowsFonte, Contexto pContexto)
        {
            eCodigoServico = pCodigoServico;
            cEventoWindowsLog = pEventoWindowsLog;
            cEventoWindowsFonte = pEventoWindowsFonte;
            oContexto = pContexto;
        }

        /// <summary>Callback do contexto e dos repositórios: registra o comando que falhou.</summary>
        public void GravaLog(string pRotina, string pComando, Exception pException)
        {
            // A null exception records a Debug entry and any exception records an Error entry. In
            // both cases the failed command goes into the mensagem column and parametros stays
            // empty.
            Gravar(pException == null ? enuTipoLog.Debug : enuTipoLog.Error, pRotina, pComando, null, pException);
        }

        /// <summary>
        /// The database row is written first. The event log entry is always of type Error, whatever
        /// pTipoLog says.
        /// </summary>
        public void GravarLog(enuTipoLog pTipoLog, string pRotina, Exception pException, bool pGravarEventoWindows, string pEventoWindowsLog, string pEventoWindowsFonte)
        {
            Gravar(pTipoLog, pRotina, null, null, pException);
            if (pGravarEventoWindows)
            {
                EventoWindows.GravarEvento(pEventoWindowsLog, pEventoWindowsFonte, pRotina, System.Diagnostics.EventLogEntryType.Error, pException);
            }
        }

        /// <summary>
        /// Forma geral: posições 3 e 4 são a descrição e o complemento; 5 a 16 (pAdicional1..12) os dados do documento
        /// (tipodocumento, grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, ...), depois a exceção e o log de eventos.
        /// Os argumentos nomeados das outras formas gravam o seu nome e valor em parametros.
        /// </summary>
        public void GravarLog(enuTipoLog pTipoLog, string pRotina, object pDescricao = null, object pComplemento = null,
            object pAdicional1 = null, object pAdicional2 = null, object pAdicional3 = null, object pAdicional4 = null, object pAdicional5 = null,
            object pAdicional6 = null, object pAdicional7 = null, object pAdicional8 = null, object pAdicional9 = null, object pAdicional10 = null,
            object pAdicional11 = null, object pAdicional12 = null,
            Exception pAdicionalException = null, string pAdicionalEventoWindowsLog = null, string pAdicionalEventoWindowsFonte = null,
            string pMensagem = null, string pParametros = null, long? pCodAgendamentoDelecaoRegistro = null, Exception pException = null,
            string tipo = null, Exception erro = null, int? tipodocumento = null, int? grupo = null, int? empresa = null, int? filial = null,
            int? unidade = null, int? diferenciadornumero = null, int? serie = null, long? numero = null,
            string eventoWindowsLog = null, string eventoWindowsFonte = null,
            int? Iint_tipodocumento = null, int? Iint_grupo = null, int? Iint_empresa = null, int? Iint_filial = null, int? Iint_unidade = null,
            int? Iint_diferenciadornumero = null, int? Iint_serie = null, long? Ilng_numero = null, string Bkey = null, long? Ilng_sequencia = null,
            string Bnvarchar_info = null, Exception e = null, string EventoWindowsLog = null, string EventoWindowsFonte = null)
        {
            // Collects name=value pairs in argument order and skips null values, so the parametros
            // column lists only the values actually supplied.
            var valores = new List<KeyValuePair<string, object>>();
            Action<string, object> incluir = (nome, valor) => { if (valor != null) valores.Add(new KeyValuePair<string, object>(nome, valor)); };
            incluir("pComplemento", pComplemento);
            // Array index i is logged under the name pAdicional(i+1); for example, index 0 becomes
            // pAdicional1.
            object[] adicionais = { pAdicional1, pAdicional2, pAdicional3, pAdicional4, pAdicional5, pAdicional6, pAdicional7, pAdicional8, pAdicional9, pAdicional10, pAdicional11, pAdicional12 };
            for (int i = 0; i < adicionais.Length; i++)
            {
                incluir("pAdicional" + (i + 1), adicionais[i]);
            }
            incluir("pParametros", pParametros); incluir("pCodAgendamentoDelecaoRegistro", pCodAgendamentoDelecaoRegistro);
            // When a plain name and its Iint_ or Ilng_ twin both carry a value, ?? keeps the plain
            // one, and only one entry is recorded under the plain name.
            incluir("tipo", tipo); incluir("tipodocumento", tipodocumento ?? Iint_tipodocumento); incluir("grupo", grupo ?? Iint_grupo);
            incluir("empresa", empresa ?? Iint_empresa); incluir("filial", filial ?? Iint_filial); incluir("unidade", unidade ?? Iint_unidade);
            incluir("diferenciadornumero", diferenciadornumero ?? Iint_diferenciadornumero); incluir("serie", serie ?? Iint_serie);
            incluir("numero", numero ?? Ilng_numero); incluir("sequencia", Ilng_sequencia); incluir("chave", Bkey); incluir("info", Bnvarchar_info);

            // The first non-null exception in this order wins. A description that is itself an
            // Exception is used only when none of the explicit exception arguments is set.
            Exception excecao = pAdicionalException ?? pException ?? erro ?? e ?? (pDescricao as Exception);
            // Without a description the message is pMensagem, and with an Exception description it
            // is that exception's Message. Otherwise the description is converted with the
            // invariant culture, so the decimal 1.5 becomes "1.5".
            string mensagem = pDescricao == null ? pMensagem : pDescricao is Exception ? ((Exception)pDescricao).Message : Convert.ToString(pDescricao, CultureInfo.InvariantCulture);
            // When the description takes the message slot, pMensagem is kept in parametros so that
            // its text is not lost.
            if (pDescricao != null && pMensagem != null)
            {
                incluir("pMensagem", pMensagem);
            }
            // For example, pComplemento "x", pAdicional2 5 and grupo 3 give "pComplemento=x;
            // pAdicional2=5; grupo=3". An empty join is stored as NULL by Gravar.
            Gravar(pTipoLog, pRotina, mensagem, String.Join("; ", valores.Select(v => v.Key + "=" + Convert.ToString(v.Value, CultureInfo.InvariantCulture))), excecao);

            // An event log entry needs both an exception and a log name. The source is resolved
            // through the same three alternatives in the same order.
            string eventoLog = pAdicionalEventoWindowsLog ?? eventoWindowsLog ?? EventoWindowsLog;
            if (excecao != null && eventoLog != null)
            {
                EventoWindows.GravarEvento(eventoLog, pAdicionalEventoWindowsFonte ?? eventoWindowsFonte ?? EventoWindowsFonte, pRotina, System.Diagnostics.EventLogEntryType.Error, excecao);
            }
        }

        /// <summary>Log do documento automático: o que a rotina de emissão automática fez com o documento.</summary>
        public void GravarLogDocumentoAutomatico(int pTipoLog, long pCodigoServico, long pSequencia, enuRotinaEmissaoAutomatica pRotina, string pLocal, string pMensagem, int pCodigoUsuario,
            int? tipodocumento = null, int? grupo = null, int? empresa = null, int? filial = null, int? unidade = null, int? diferenciadornumero = null, int? serie = null, long? numero = null,
            string pUF = null, string pChaveAcesso = null)
        {
            // Both overloads end in the same insert; this one stores pMensagem unchanged.
            GravarDocumentoAutomatico(pTipoLog, pCodigoServico, pSequencia, pRotina, pLocal, pMensagem, pCodigoUsuario, tipodocumento, grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, pUF, pChaveAcesso);
        }

        /// <summary>Mesmo log para uma exceção.</summary>
        public void GravarLogDocumentoAutomatico(int pTipoLog, long pCodigoServico, long pSequencia, enuRotinaEmissaoAutomatica pRotina, string pLocal, Exception erro, int pCodigoUsuario,
            int? tipodocumento = null, int? grupo = null, int? empresa = null, int? filial = null, int? unidade = null, int? diferenciadornumero = null, int? serie = null, long? numero = null,
            string pUF = null, string pChaveAcesso = null)
        {
            // Stores the exception's full ToString, including the stack trace, or NULL when no
            // exception is given.
            GravarDocumentoAutomatico(pTipoLog, pCodigoServico, pSequencia, pRotina, pLocal, erro == null ? null : erro.ToString(), pCodigoUsuario, tipodocumento, grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, pUF, pChaveAcesso);
        }

        /// <summary>
        /// Every optional document field becomes SQL NULL through Parametro when it has no value.
        /// </summary>
        private void GravarDocumentoAutomatico(int pTipoLog, long pCodigoServico, long pSequencia, enuRotinaEmissaoAutomatica pRotina, string pLocal, string pMensagem, int pCodigoUsuario,
            int? tipodocumento, int? grupo, int? empresa, int? filial, int? unidade, int? diferenciadornumero, int? serie, long? numero, string pUF, string pChaveAcesso)
        {
            // The parameter names must match the @ placeholders, and rotina is stored as the
            // enum's integer value.
            Executar("INSERT INTO gerardocumentoautomatico_log (tipolog, codigoservico, sequenciagerardocumentoautomatico, rotina, local, mensagem, codigousuario, tipodocumento, grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, uf, chaveacesso) " +
                "VALUES (@tipolog, @codigoservico, @sequencia, @rotina, @local, @mensagem, @codigousuario, @tipodocumento, @grupo, @empresa, @filial, @unidade, @diferenciadornumero, @serie, @numero, @uf, @chaveacesso)",
                Parametro("tipolog", pTipoLog), Parametro("codigoservico", pCodigoServico), Parametro("sequencia", pSequencia), Parametro("rotina", (int)pRotina),
                Parametro("local", pLocal), Parametro("mensagem", pMensagem), Parametro("codigousuario", pCodigoUsuario), Parametro("tipodocumento", tipodocumento),
                Parametro("grupo", grupo), Parametro("empresa", empresa), Parametro("filial", filial), Parametro("unidade", unidade),
                Parametro("diferenciadornumero", diferenciadornumero), Parametro("serie", serie), Parametro("numero", numero), Parametro("uf", pUF), Parametro("chaveacesso", pChaveAcesso));
        }

        /// <summary>
        /// The service code comes from the instance, not from the caller. An empty parametros
        /// string and a missing exception are both stored as NULL.
        /// </summary>
        private void Gravar(enuTipoLog pTipoLog, string pRotina, string pMensagem, string pParametros, Exception pException)
        {
            Executar("INSERT INTO logservico (codigoservico, tipolog, rotina, mensagem, parametros, excecao) VALUES (@codigoservico, @tipolog, @rotina, @mensagem, @parametros, @excecao)",
                Parametro("codigoservico", (int)eCodigoServico), Parametro("tipolog", (int)pTipoLog), Parametro("rotina", pRotina), Parametro("mensagem", pMensagem),
                Parametro("parametros", String.IsNullOrEmpty(pParametros) ? null : pParametros), Parametro("excecao", pException == null ? null : pException.ToString()));
        }

        private static NpgsqlParameter Parametro(string pNome, object pValor)
        {
            // ADO.NET sends SQL NULL only for DBNull.Value, not for a C# null, so every nullable
            // argument is routed through here.
            return new NpgsqlParameter(pNome, pValor ?? DBNull.Value);
        }

        private void Executar(string pSql, params NpgsqlParameter[] pParametros)
        {
            try
            {
                // The shared connection is used only when no transaction is open on it. With a
                // transaction open, the log row would depend on that transaction's commit or
                // abort.
                if (oContexto != null && oContexto.TransacaoAberta == null)
                {
                    oContexto.Usar(pSql, c => c.ExecuteNonQuery(), pParametros);
                    return;
                }
                // A separate context opened just for this insert and disposed right after it.
                using (var contexto = new Contexto())
                {
                    contexto.Usar(pSql, c => c.ExecuteNonQuery(), pParametros);
                }
            }
            catch (Exception ex)
            {
                // Failures, including failures while opening the connection, go to the event log
                // and are not rethrown, so the insert error never reaches the caller.
                EventoWindows.GravarEvento(cEventoWindowsLog, cEventoWindowsFonte, "Falha ao gravar o log: " + pSql, System.Diagnostics.EventLogEntryType.Error, ex);
            }
        }
    }
}
