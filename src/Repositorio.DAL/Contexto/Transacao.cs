/*
 * Wraps one Npgsql connection and an optional open transaction so that repository commands share
 * them. Contexto opens the connection on demand and closes it after each command unless a
 * transaction is open. Transacao drives that transaction through Begin, Commit and Rollback on the
 * same Contexto. Disposing either one rolls back an uncommitted transaction before disposing the
 * connection. Begin must come first for commands meant to run inside the transaction.
 */
using System;
using System.Configuration;
using System.Data;
using Npgsql;

namespace Repositorio.DAL.Contexto
{
    /// <summary>Callback de log dos comandos do banco (LogIncluir.GravaLog).</summary>
    public delegate void ProcedureLog(string pRotina, string pComando, Exception pException);

    /// <summary>
    /// Contexto do banco: uma conexão Npgsql e a transação aberta nela. A conexão fica aberta só enquanto um comando
    /// roda ou uma transação está aberta; fora disso volta ao pool.
    /// </summary>
    public class Contexto : IDisposable
    {
        public NpgsqlConnection Conexao { get; private set; }
        /// <summary>
        /// The setter is internal so Transacao can switch it; while it is non-null, Usar attaches
        /// each command to it and leaves the connection open.
        /// </summary>
        public NpgsqlTransaction TransacaoAberta { get; internal set; }
        public ProcedureLog ProcedureLog { get; set; }

        public Contexto(ProcedureLog pProcedureLog = null)
        {
            ProcedureLog = pProcedureLog;
            // The "ConnDB" connection string is read at construction; the connection starts closed
            // and is opened only through Abrir.
            Conexao = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
        }

        internal void Abrir()
        {
            // The state check lets both Begin and Usar call this without reopening a connection
            // that a transaction already holds.
            if (Conexao.State != ConnectionState.Open)
            {
                Conexao.Open();
            }
        }

        /// <summary>Executa o comando (lido até o fim em pAcao) e devolve a conexão ao pool, a menos que haja uma transação aberta.</summary>
        public T Usar<T>(string pSql, Func<NpgsqlCommand, T> pAcao, params NpgsqlParameter[] pParametros)
        {
            Abrir();
            try
            {
                using (var cmd = new NpgsqlCommand(pSql, Conexao, TransacaoAberta))
                {
                    cmd.Parameters.AddRange(pParametros);
                    // pAcao must read any data reader to the end before returning, because the
                    // command is disposed and the connection may close right after.
                    return pAcao(cmd);
                }
            }
            finally
            {
                // Closing inside a transaction would end it, so the connection stays open until
                // Commit or Rollback closes it.
                if (TransacaoAberta == null)
                {
                    Conexao.Close();
                }
            }
        }

        /// <summary>Executa o comando; um erro é registrado no log do contexto e relançado.</summary>
        public T Executar<T>(string pSql, Func<NpgsqlCommand, T> pAcao, params NpgsqlParameter[] pParametros)
        {
            try
            {
                return Usar(pSql, pAcao, pParametros);
            }
            catch (Exception ex)
            {
                // The log callback is optional; with none set, the error is only rethrown.
                if (ProcedureLog != null)
                {
                    ProcedureLog("Contexto.Executar", pSql, ex);
                }
                throw;
            }
        }

        public int ExecutarComando(string pSql, params NpgsqlParameter[] pParametros)
        {
            return Executar(pSql, c => c.ExecuteNonQuery(), pParametros);
        }

        public void Dispose()
        {
            try
            {
                if (TransacaoAberta != null)
                {
                    // A transaction still open at disposal is rolled back, and the finally block
                    // disposes the connection even if Rollback throws.
                    TransacaoAberta.Rollback();
                    TransacaoAberta = null;
                }
            }
            finally
            {
                Conexao.Dispose();
            }
        }
    }

    public class Transacao : IDisposable
    {
        private readonly Contexto oContexto;

        public Transacao() : this(null)
        {
        }

        public Transacao(ProcedureLog pProcedureLog)
        {
            oContexto = new Contexto(pProcedureLog);
        }

        public Contexto getContext()
        {
            return oContexto;
        }

        public void SetProcedureLog(ProcedureLog pProcedureLog)
        {
            oContexto.ProcedureLog = pProcedureLog;
        }

        public void Begin()
        {
            // A second Begin while a transaction is open does nothing, so nested callers share one
            // transaction.
            if (oContexto.TransacaoAberta == null)
            {
                oContexto.Abrir();
                oContexto.TransacaoAberta = oContexto.Conexao.BeginTransaction();
            }
        }

        public void Commit()
        {
            if (oContexto.TransacaoAberta != null)
            {
                oContexto.TransacaoAberta.Commit();
                // The field is cleared before Close, so later Usar calls close the connection
                // after each command again.
                oContexto.TransacaoAberta = null;
                oContexto.Conexao.Close();
            }
        }

        public void Rollback()
        {
            if (oContexto.TransacaoAberta != null)
            {
                oContexto.TransacaoAberta.Rollback();
                oContexto.TransacaoAberta = null;
                oContexto.Conexao.Close();
            }
        }

        public void Dispose()
        {
            oContexto.Dispose();
        }
    }
}
