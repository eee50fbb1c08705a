using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Repositorio.Services.Tests
{
    /// <summary>
    /// Sob o Mono, no AppDomain de teste do xunit, o primeiro proxy SOAP (SoapHttpClientProtocol) roda o construtor estático
    /// de System.Web.HttpRuntime, que troca o sistema de configuração pelo da web: o App.config dos testes (ConnDB) some para
    /// os testes e para o serviço. Garantir() faz essa troca acontecer agora e devolve o sistema de configuração original.
    /// Fora do AppDomain de teste (o início do serviço) a troca não acontece.
    /// </summary>
    public static class ConfiguracaoMono
    {
        private static bool bGarantido;

        public static void Garantir()
        {
            lock (typeof(ConfiguracaoMono))
            {
                FieldInfo campo = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
                Type httpRuntime = Type.GetType("System.Web.HttpRuntime, System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                if (bGarantido || campo == null || httpRuntime == null || ConfigurationManager.ConnectionStrings["ConnDB"] == null)
                {
                    return;
                }
                object original = campo.GetValue(null);
                RuntimeHelpers.RunClassConstructor(httpRuntime.TypeHandle);
                campo.SetValue(null, original);
                bGarantido = true;
            }
        }
    }
}
