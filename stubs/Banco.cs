// Stand-in helper: the database access of the local server (the same ERP database the services use).
using System;
using System.Collections.Generic;
using Npgsql;

namespace Stubs
{
    public static class Banco
    {
        public static string Conexao { get; set; }

        /// <summary>Executa o comando com os parâmetros @p0, @p1, ...; devolve as linhas afetadas.</summary>
        public static int Executar(string pSql, params object[] pValores)
        {
            using (var con = new NpgsqlConnection(Conexao))
            {
                con.Open();
                using (var cmd = Comando(pSql, con, pValores))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>As linhas da consulta, cada uma como coluna -> valor (DBNull vira null).</summary>
        public static List<Dictionary<string, object>> Consultar(string pSql, params object[] pValores)
        {
            var linhas = new List<Dictionary<string, object>>();
            using (var con = new NpgsqlConnection(Conexao))
            {
                con.Open();
                using (var cmd = Comando(pSql, con, pValores))
                using (var leitor = cmd.ExecuteReader())
                {
                    while (leitor.Read())
                    {
                        var linha = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < leitor.FieldCount; i++)
                        {
                            linha[leitor.GetName(i)] = leitor.IsDBNull(i) ? null : leitor.GetValue(i);
                        }
                        linhas.Add(linha);
                    }
                }
            }
            return linhas;
        }

        private static NpgsqlCommand Comando(string pSql, NpgsqlConnection pConexao, object[] pValores)
        {
            var cmd = new NpgsqlCommand(pSql, pConexao);
            for (int i = 0; i < pValores.Length; i++)
            {
                cmd.Parameters.AddWithValue("p" + i, pValores[i] ?? DBNull.Value);
            }
            return cmd;
        }
    }
}
