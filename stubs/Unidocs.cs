// Stand-in for the Unidocs web services (ZALVETRA integration of the IDEE service): WsAutenticacao.asmx Autenticar (CNPJ, usuário,
// senha -> id de sessão; wrong credentials refused) and WsConsultaDownloadCTe.asmx ConsultarDownloadCTe (the session's CT-e of a date).
// The accounts are the lines "cnpj;usuario;senha" of PastaDados/unidocs/contas.txt. The documents are the XML files of PastaDados/unidocs
// (CT-e and CT-e events): a file is given to a session when its emitter (emit/CNPJ, or infEvento/CNPJ of an event) is the session's
// CNPJ and its date (dhEmi, or dhEvento) is the date asked; with numeroDocumento, only the CT-e of that nCT.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace Stubs
{
    public static class Unidocs
    {
        private static readonly ConcurrentDictionary<string, string> dSessoes = new ConcurrentDictionary<string, string>();

        [Operacao("WsAutenticacao.asmx", "Autenticar")]
        public static string Autenticar(Requisicao r)
        {
            string cnpj = r.Texto("cnpj"), usuario = r.Texto("usuario"), senha = r.Texto("senha");
            string contas = Path.Combine(Servidor.PastaDados, "unidocs", "contas.txt");
            if (!File.Exists(contas) || !File.ReadAllLines(contas).Any(l => l.Trim() == cnpj + ";" + usuario + ";" + senha))
            {
                throw new Recusa("Usuário ou senha inválidos para o CNPJ " + cnpj + ".");
            }
            string sessao = Guid.NewGuid().ToString("N");
            dSessoes[sessao] = cnpj;
            return SecurityElement.Escape(sessao);
        }

        [Operacao("WsConsultaDownloadCTe.asmx", "ConsultarDownloadCTe")]
        public static string ConsultarDownloadCTe(Requisicao r)
        {
            string cnpj;
            if (r.Texto("idSessao") == null || !dSessoes.TryGetValue(r.Texto("idSessao"), out cnpj))
            {
                throw new Recusa("Sessão inválida ou expirada.");
            }
            string data = r.Texto("dataEmissao") ?? "", numero = r.Texto("numeroDocumento");
            string pasta = Path.Combine(Servidor.PastaDados, "unidocs");
            var texto = new StringBuilder();
            foreach (string arquivo in Directory.Exists(pasta) ? Directory.GetFiles(pasta, "*.xml").OrderBy(f => f).ToArray() : new string[0])
            {
                string conteudo = File.ReadAllText(arquivo);
                XDocument xml;
                try
                {
                    xml = XDocument.Parse(conteudo);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unidocs: {0} ignorado: {1}", arquivo, ex.Message);
                    continue;
                }
                var elementos = xml.Descendants().ToList();
                XElement emissor = elementos.FirstOrDefault(e => e.Name.LocalName == "emit") ?? elementos.FirstOrDefault(e => e.Name.LocalName == "infEvento");
                string cnpjArquivo = emissor == null ? null : emissor.Elements().Where(e => e.Name.LocalName == "CNPJ").Select(e => e.Value).FirstOrDefault();
                string dataArquivo = elementos.Where(e => e.Name.LocalName == "dhEmi" || e.Name.LocalName == "dhEvento").Select(e => e.Value).FirstOrDefault() ?? "";
                string nct = elementos.Where(e => e.Name.LocalName == "nCT").Select(e => e.Value).FirstOrDefault();
                bool cte = elementos.Any(e => e.Name.LocalName == "infCte" || e.Name.LocalName == "eventoCTe");
                if (cte && cnpjArquivo == cnpj && data != "" && dataArquivo.StartsWith(data) && (String.IsNullOrEmpty(numero) || nct == numero))
                {
                    texto.Append("<DocumentoCTe>").Append(Servidor.Elementos("NomeArquivo", Path.GetFileName(arquivo), "ConteudoXml", conteudo)).Append("</DocumentoCTe>");
                }
            }
            return texto.ToString();
        }
    }
}
