using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Repositorio.Services.Tests
{
    /// <summary>Acesso direto ao banco de teste (o mesmo ConnDB dos serviços), para montar e conferir as linhas.</summary>
    public static class Banco
    {
        /// <summary>
        /// Sob o Mono, no AppDomain de teste do xunit, o primeiro proxy SOAP (SoapHttpClientProtocol) roda o construtor estático
        /// de System.Web.HttpRuntime, que troca o sistema de configuração pelo da web: o App.config dos testes (ConnDB) some para
        /// os testes e para o serviço. Aqui essa troca acontece antes de tudo e o sistema de configuração original volta.
        /// Fora do AppDomain de teste (o início do serviço) a troca não acontece.
        /// </summary>
        static Banco()
        {
            // Reads a private static field of ConfigurationManager by reflection. Where the
            // runtime has no such field, this is null and the swap below is skipped.
            FieldInfo campo = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            Type httpRuntime = Type.GetType("System.Web.HttpRuntime, System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            if (campo != null && httpRuntime != null && ConfigurationManager.ConnectionStrings["ConnDB"] != null)
            {
                // A class constructor runs once per AppDomain. Forcing HttpRuntime's here, while
                // the current configuration system is held, means later SOAP proxies no longer
                // swap it. The held value is then put back.
                object original = campo.GetValue(null);
                RuntimeHelpers.RunClassConstructor(httpRuntime.TypeHandle);
                campo.SetValue(null, original);
            }
        }

        /// <summary>
        /// Tests and service share this database and its tables, so the assembly attribute above
        /// runs the tests one at a time.
        /// </summary>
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
                    // No row and DBNull both give default(T), so a missing count reads 0 and a
                    // missing text reads null. Nullable<T> goes through its underlying type for
                    // ChangeType.
                    return valor == null || valor == DBNull.Value ? default(T) : (T)Convert.ChangeType(valor, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
                }
            }
        }

        /// <summary>Grava o parâmetro do serviço em gerenciamentoservico_parametro.</summary>
        public static void Parametro(int pCodigoServico, string pNome, string pValor)
        {
            // Upsert on (codigoservico, nomeparametro). Values go in table column order. A null
            // pValor writes SQL NULL; otherwise its single quotes are doubled.
            Executar(String.Format("INSERT INTO gerenciamentoservico_parametro VALUES ({0}, '{1}', {2}) ON CONFLICT (codigoservico, nomeparametro) DO UPDATE SET valorparametro = excluded.valorparametro",
                pCodigoServico, pNome, pValor == null ? "NULL" : "'" + pValor.Replace("'", "''") + "'"));
        }
    }
}
