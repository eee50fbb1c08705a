using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Repositorio.Services.Tests
{
    /// <summary>
    /// Sob o Mono, o primeiro uso do System.Web (os proxies SOAP leem a seção webServices) roda o construtor estático do
    /// HttpRuntime, que troca o sistema de configuração do AppDomain pelo da web; no AppDomain do xunit (que não é o padrão,
    /// como o do processo do serviço) esse não acha o .config dos testes e ConnectionStrings["ConnDB"] some. Rodar esse
    /// construtor uma vez aqui e repor o sistema de configuração do cliente mantém o .config dos testes.
    /// </summary>
    public static class ConfiguracaoMono
    {
        static ConfiguracaoMono()
        {
            RuntimeHelpers.RunClassConstructor(Type.GetType("System.Web.HttpRuntime, System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a").TypeHandle);
            object cliente = Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true);
            typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { cliente });
        }

        /// <summary>Chamado por quem roda código com proxies SOAP antes de ler a configuração.</summary>
        public static void ManterConfiguracao()
        {
        }
    }
}
