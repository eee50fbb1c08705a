using System.Configuration;
using System.Reflection;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("Repositorio.Services.Tests.ConfiguracaoMono", "Repositorio.Services.Tests")]

namespace Repositorio.Services.Tests
{
    /// <summary>
    /// Os testes rodam num AppDomain criado pelo xunit. Nele (e não no domínio padrão, onde o serviço roda), o Mono, ao ler
    /// a seção system.web/webServices (o construtor de todo proxy SOAP a lê), inicia o HttpRuntime, que troca o sistema de
    /// configuração pelo do ASP.NET: dali em diante ConnectionStrings["ConnDB"] some. A troca é feita aqui uma vez, antes
    /// dos testes, e o sistema de configuração do domínio é reposto; o HttpRuntime já iniciado não troca de novo.
    /// </summary>
    public class ConfiguracaoMono : XunitTestFramework
    {
        public ConfiguracaoMono(IMessageSink pMensagens) : base(pMensagens)
        {
            FieldInfo campo = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object original = campo == null ? null : campo.GetValue(null);
            ConfigurationManager.GetSection("system.web/webServices");
            if (original != null)
            {
                campo.SetValue(null, original);
            }
        }
    }
}
