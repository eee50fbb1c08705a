// Stand-in for the company's remote services (EDIWS and the others the services call): a local HTTP server.
// This file is the server itself: it listens on 127.0.0.1, finds the operation a request asks for and answers it
// with what the operation's own file computes. Each operation lives in a file of its own, marked [Operacao].
// Usage: Stubs.exe PORT CONNECTIONSTRING [DATADIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Stubs
{
    /// <summary>Marca o método que responde a uma operação: serviço = último trecho do caminho (ex.: "PEF.asmx"), operação = nome SOAP ou trecho seguinte.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class OperacaoAttribute : Attribute
    {
        public string Servico { get; private set; }
        public string Nome { get; private set; }

        public OperacaoAttribute(string pServico, string pNome)
        {
            Servico = pServico;
            Nome = pNome;
        }
    }

    /// <summary>Recusa de uma requisição: vira um SOAP Fault (ou HTTP 400 fora do SOAP) com a mensagem.</summary>
    public class Recusa : Exception
    {
        public Recusa(string pMensagem) : base(pMensagem)
        {
        }
    }

    /// <summary>Uma requisição recebida: o corpo SOAP (se houver), o caminho e o texto enviado.</summary>
    public class Requisicao
    {
        public const string NS = "http://www.edi-services.example/ediws";

        public HttpListenerRequest Http { get; set; }
        public string[] Caminho { get; set; }
        public string Corpo { get; set; }
        public XElement Operacao { get; set; }

        public string Texto(string pNome)
        {
            var elemento = Operacao == null ? null : Operacao.Elements().FirstOrDefault(e => e.Name.LocalName == pNome);
            return elemento == null || (string)elemento.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance")) == "true" ? null : elemento.Value;
        }

        public int Inteiro(string pNome)
        {
            return int.Parse(Obrigatorio(pNome));
        }

        public long Longo(string pNome)
        {
            return long.Parse(Obrigatorio(pNome));
        }

        public bool Logico(string pNome)
        {
            return bool.Parse(Obrigatorio(pNome));
        }

        private string Obrigatorio(string pNome)
        {
            string valor = Texto(pNome);
            if (String.IsNullOrEmpty(valor))
            {
                throw new Recusa("Parâmetro " + pNome + " não informado.");
            }
            return valor;
        }
    }

    /// <summary>Resposta de uma operação não SOAP (JSON, PDF, XML puro).</summary>
    public class RespostaHttp
    {
        public int Status { get; set; } = 200;
        public string TipoConteudo { get; set; } = "text/plain; charset=utf-8";
        public byte[] Conteudo { get; set; }

        public static RespostaHttp DeTexto(string pTexto, string pTipoConteudo, int pStatus = 200)
        {
            return new RespostaHttp { Status = pStatus, TipoConteudo = pTipoConteudo, Conteudo = Encoding.UTF8.GetBytes(pTexto) };
        }
    }

    public static class Servidor
    {
        /// <summary>Pasta de arquivos dados ao servidor no início (XMLs do Unidocs e do VBLOG).</summary>
        public static string PastaDados { get; private set; }

        private static readonly Dictionary<string, MethodInfo> dOperacoes = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: Stubs.exe PORTA CONNECTIONSTRING [PASTADADOS]");
                return 2;
            }
            Banco.Conexao = args[1];
            PastaDados = args.Length > 2 ? args[2] : Path.GetTempPath();

            foreach (var metodo in typeof(Servidor).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
            {
                foreach (var operacao in metodo.GetCustomAttributes<OperacaoAttribute>())
                {
                    dOperacoes[operacao.Servico + "/" + operacao.Nome] = metodo;
                }
            }

            var ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            ouvinte.Start();
            Console.WriteLine("Stubs em http://127.0.0.1:{0}/ ({1} operações)", args[0], dOperacoes.Count);
            while (true)
            {
                var contexto = ouvinte.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Atender(contexto));
            }
        }

        private static void Atender(HttpListenerContext pContexto)
        {
            RespostaHttp resposta;
            try
            {
                resposta = Responder(pContexto.Request);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0} {1}: {2}", pContexto.Request.HttpMethod, pContexto.Request.Url, ex);
                // Any exception other than a refusal is answered as a plain-text HTTP 500, even to
                // a SOAP call. A real ASP.NET .asmx service would instead wrap an unhandled error
                // in a soap:Server fault envelope.
                resposta = RespostaHttp.DeTexto(ex.Message, "text/plain; charset=utf-8", 500);
            }
            try
            {
                pContexto.Response.StatusCode = resposta.Status;
                pContexto.Response.ContentType = resposta.TipoConteudo;
                pContexto.Response.ContentLength64 = resposta.Conteudo.Length;
                pContexto.Response.OutputStream.Write(resposta.Conteudo, 0, resposta.Conteudo.Length);
                pContexto.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Resposta não enviada: " + ex.Message);
            }
        }

        private static RespostaHttp Responder(HttpListenerRequest pHttp)
        {
            var requisicao = new Requisicao
            {
                Http = pHttp,
                Caminho = pHttp.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray()
            };
            using (var leitor = new StreamReader(pHttp.InputStream, Encoding.UTF8))
            {
                requisicao.Corpo = leitor.ReadToEnd();
            }

            bool soap = (pHttp.ContentType ?? "").Contains("xml") && requisicao.Corpo.Contains("Envelope");
            string nomeOperacao;
            int indiceServico;
            if (soap)
            {
                var corpo = XDocument.Parse(requisicao.Corpo).Descendants().First(e => e.Name.LocalName == "Body");
                requisicao.Operacao = corpo.Elements().First();
                nomeOperacao = requisicao.Operacao.Name.LocalName;
                indiceServico = requisicao.Caminho.Length - 1;
            }
            else
            {
                // serviço REST: o trecho do serviço é o primeiro que tem operações registradas
                indiceServico = Array.FindIndex(requisicao.Caminho, c => dOperacoes.Keys.Any(k => k.StartsWith(c + "/", StringComparison.OrdinalIgnoreCase)));
                nomeOperacao = indiceServico >= 0 && indiceServico + 1 < requisicao.Caminho.Length ? requisicao.Caminho[indiceServico + 1] : pHttp.HttpMethod;
            }

            MethodInfo metodo = null;
            if (indiceServico < 0 || !dOperacoes.TryGetValue(requisicao.Caminho[indiceServico] + "/" + nomeOperacao, out metodo))
            {
                if (indiceServico < 0 || !dOperacoes.TryGetValue(requisicao.Caminho[indiceServico] + "/" + pHttp.HttpMethod, out metodo))
                {
                    return RespostaHttp.DeTexto("Operação desconhecida: " + pHttp.Url.AbsolutePath + " " + nomeOperacao, "text/plain; charset=utf-8", 404);
                }
            }

            object resultado;
            try
            {
                resultado = metodo.Invoke(null, new object[] { requisicao });
            }
            catch (TargetInvocationException ex) when (ex.InnerException is Recusa)
            {
                Console.WriteLine("{0} recusado: {1}", nomeOperacao, ex.InnerException.Message);
                return soap ? Falha(ex.InnerException.Message) : RespostaHttp.DeTexto(ex.InnerException.Message, "text/plain; charset=utf-8", 400);
            }
            Console.WriteLine("{0} {1}", requisicao.Caminho[indiceServico], nomeOperacao);

            var http = resultado as RespostaHttp;
            if (http != null)
            {
                return http;
            }
            // SOAP document/literal wrapped: <OpResponse xmlns=NS><OpResult>...</OpResult></OpResponse>
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soap:Body><" + nomeOperacao + "Response xmlns=\"" + Requisicao.NS + "\"><" +
                nomeOperacao + "Result>" + resultado + "</" + nomeOperacao + "Result></" + nomeOperacao + "Response></soap:Body></soap:Envelope>";
            return RespostaHttp.DeTexto(envelope, "text/xml; charset=utf-8");
        }

        private static RespostaHttp Falha(string pMensagem)
        {
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault>" +
                "<faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(pMensagem) + "</faultstring></soap:Fault></soap:Body></soap:Envelope>";
            return RespostaHttp.DeTexto(envelope, "text/xml; charset=utf-8", 500);
        }

        /// <summary>Elementos de resultado: &lt;nome&gt;valor&lt;/nome&gt; para cada par, com o texto escapado.</summary>
        public static string Elementos(params object[] pNomesValores)
        {
            var texto = new StringBuilder();
            for (int i = 0; i + 1 < pNomesValores.Length; i += 2)
            {
                object valor = pNomesValores[i + 1];
                if (valor == null)
                {
                    continue;
                }
                string formatado = valor is bool ? ((bool)valor ? "true" : "false")
                    : valor is DateTime ? ((DateTime)valor).ToString("yyyy-MM-ddTHH:mm:ss")
                    : Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture);
                texto.Append("<").Append(pNomesValores[i]).Append(">").Append(SecurityElement.Escape(formatado)).Append("</").Append(pNomesValores[i]).Append(">");
            }
            return texto.ToString();
        }
    }
}
