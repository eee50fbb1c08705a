using System;
using System.Configuration;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Repositorio.Services.Tests
{
    /// <summary>Acesso direto ao banco de teste (o mesmo ConnDB dos serviços), para montar e conferir as linhas.</summary>
    public static class Banco
    {
        public static string Conexao
        {
            get { return ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString; }
        }

        public static int Executar(string pSql)
        {
            using (var con = new NpgsqlConnection(Conexao))
            {
                con.Open();
                using (var cmd = new NpgsqlCommand(pSql, con))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public static T Escalar<T>(string pSql)
        {
            using (var con = new NpgsqlConnection(Conexao))
            {
                con.Open();
                using (var cmd = new NpgsqlCommand(pSql, con))
                {
                    object valor = cmd.ExecuteScalar();
                    return valor == null || valor == DBNull.Value ? default(T) : (T)Convert.ChangeType(valor, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
                }
            }
        }

        /// <summary>Grava o parâmetro do serviço em gerenciamentoservico_parametro.</summary>
        public static void Parametro(int pCodigoServico, string pNome, string pValor)
        {
            Executar(String.Format("INSERT INTO gerenciamentoservico_parametro VALUES ({0}, '{1}', {2}) ON CONFLICT (codigoservico, nomeparametro) DO UPDATE SET valorparametro = excluded.valorparametro",
                pCodigoServico, pNome, pValor == null ? "NULL" : "'" + pValor.Replace("'", "''") + "'"));
        }
    }
}
