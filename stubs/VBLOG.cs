// Stand-in for the VBLOG web API (CT-e de subcontratação of the IDEE service): the XML posted to /vblog/<operação> is answered in the
// form the IDEE client reads (Control/Cod 001 = success, other codes with xDesc). The accounts are the lines "cnpj;token" of
// PastaDados/vblog/contas.txt (xCNPJ, xToken of Autentic). In the account's folder PastaDados/vblog/<cnpj>: DocSub (envDocSub) gives the
// CT-e files cte/<NSU>.xml above the NSU asked, in NSU order (retDocSub); DocSubCanc (envDocSub) gives, from the cancellation events
// cancelado/<NSU>.xml above the NSU, key, date and protocol (retDocSubCanc); DocSubNFe (envDocSubNFe) gives nfe/<chave>.xml
// (retDocSubNFe); RecepDocSub (recepDocSub) stores each CT-e received in recebido/<chave>.xml (retDocSub).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Stubs
{
    public static class VBLOG
    {
        [Operacao("vblog", "DocSub")]
        public static RespostaHttp DocSub(Requisicao r)
        {
            XDocument pedido = Pedido(r);
            string conta = Conta(pedido);
            if (conta == null)
            {
                return Resposta("retDocSub", "002", "Autenticação inválida.", "");
            }
            var documentos = PorNSU(Path.Combine(conta, "cte"), Valor(pedido, "NSU"))
                .Select(p => "<grupoDoc><xXMLCTe>" + Raiz(File.ReadAllText(p.Value)) + "</xXMLCTe><NSU>" + p.Key + "</NSU></grupoDoc>").ToList();
            return Resposta("retDocSub", "001", documentos.Count + " documento(s).", documentos.Count == 0 ? "" : "<gZip>" + String.Concat(documentos) + "</gZip>");
        }

        [Operacao("vblog", "DocSubCanc")]
        public static RespostaHttp DocSubCanc(Requisicao r)
        {
            XDocument pedido = Pedido(r);
            string conta = Conta(pedido);
            if (conta == null)
            {
                return Resposta("retDocSubCanc", "002", "Autenticação inválida.", "");
            }
            var documentos = PorNSU(Path.Combine(conta, "cancelado"), Valor(pedido, "NSU")).Select(p =>
            {
                XDocument evento = XDocument.Load(p.Value);
                XElement retorno = evento.Descendants().FirstOrDefault(e => e.Name.LocalName == "retEventoCTe");
                string protocolo = Valor(retorno == null ? evento : new XDocument(retorno), "nProt") ?? Valor(evento, "nProt");
                return "<grupoDoc>" + Servidor.Elementos("CHV_CTE", Valor(evento, "chCTe"), "DT_CANC", (Valor(evento, "dhEvento") ?? "").Substring(0, 19),
                    "nProt_CANC", protocolo, "NSU", p.Key) + "</grupoDoc>";
            }).ToList();
            return Resposta("retDocSubCanc", "001", documentos.Count + " cancelamento(s).", documentos.Count == 0 ? "" : "<gZip>" + String.Concat(documentos) + "</gZip>");
        }

        [Operacao("vblog", "DocSubNFe")]
        public static RespostaHttp DocSubNFe(Requisicao r)
        {
            XDocument pedido = Pedido(r);
            string conta = Conta(pedido);
            if (conta == null)
            {
                return Resposta("retDocSubNFe", "002", "Autenticação inválida.", "");
            }
            string chave = Valor(pedido, "chaveNFe") ?? "";
            string arquivo = Path.Combine(conta, "nfe", chave + ".xml");
            if (chave.Length != 44 || !File.Exists(arquivo))
            {
                return Resposta("retDocSubNFe", "003", "NF-e " + chave + " não encontrada.", "");
            }
            return Resposta("retDocSubNFe", "001", "NF-e encontrada.", "<xXMLNFe>" + Raiz(File.ReadAllText(arquivo)) + "</xXMLNFe>");
        }

        [Operacao("vblog", "RecepDocSub")]
        public static RespostaHttp RecepDocSub(Requisicao r)
        {
            XDocument pedido = Pedido(r);
            string conta = Conta(pedido);
            if (conta == null)
            {
                return Resposta("retDocSub", "002", "Autenticação inválida.", "");
            }
            var recebidos = new List<KeyValuePair<string, XElement>>();
            foreach (XElement documento in pedido.Descendants("xXMLCTe"))
            {
                XElement cte = documento.Elements().FirstOrDefault();
                XAttribute id = cte == null ? null : cte.DescendantsAndSelf().Where(e => e.Name.LocalName == "infCte").Select(e => e.Attribute("Id")).FirstOrDefault();
                if (id == null)
                {
                    return Resposta("retDocSub", "004", "Documento sem CT-e (infCte) recusado; nenhum CT-e recebido.", "");
                }
                recebidos.Add(new KeyValuePair<string, XElement>(id.Value.Replace("CTe", ""), cte));
            }
            Directory.CreateDirectory(Path.Combine(conta, "recebido"));
            foreach (var recebido in recebidos)
            {
                recebido.Value.Save(Path.Combine(conta, "recebido", recebido.Key + ".xml"));
            }
            return Resposta("retDocSub", "001", recebidos.Count + " CT-e recebido(s).", "");
        }

        private static XDocument Pedido(Requisicao r)
        {
            try
            {
                return XDocument.Parse(r.Corpo);
            }
            catch (Exception ex)
            {
                throw new Recusa("XML inválido: " + ex.Message);
            }
        }

        /// <summary>A pasta da conta autenticada (xCNPJ, xToken), ou null.</summary>
        private static string Conta(XDocument pPedido)
        {
            string cnpj = Valor(pPedido, "xCNPJ"), token = Valor(pPedido, "xToken");
            string contas = Path.Combine(Servidor.PastaDados, "vblog", "contas.txt");
            if (cnpj == null || !File.Exists(contas) || !File.ReadAllLines(contas).Any(l => l.Trim() == cnpj + ";" + token))
            {
                return null;
            }
            return Path.Combine(Servidor.PastaDados, "vblog", cnpj);
        }

        private static IEnumerable<KeyValuePair<long, string>> PorNSU(string pPasta, string pNSU)
        {
            long nsu = String.IsNullOrEmpty(pNSU) ? 0 : long.Parse(pNSU);
            return (Directory.Exists(pPasta) ? Directory.GetFiles(pPasta, "*.xml") : new string[0])
                .Select(f => new KeyValuePair<long, string>(long.Parse(Path.GetFileNameWithoutExtension(f)), f))
                .Where(p => p.Key > nsu).OrderBy(p => p.Key);
        }

        private static string Valor(XDocument pXml, string pNome)
        {
            return pXml.Descendants().Where(e => e.Name.LocalName == pNome).Select(e => e.Value).FirstOrDefault();
        }

        private static string Raiz(string pXml)
        {
            return XDocument.Parse(pXml).Root.ToString(SaveOptions.DisableFormatting);
        }

        private static RespostaHttp Resposta(string pRaiz, string pCod, string pDesc, string pConteudo)
        {
            return RespostaHttp.DeTexto("<" + pRaiz + "><Control>" + Servidor.Elementos("Cod", pCod, "xDesc", pDesc) + "</Control>" + pConteudo + "</" + pRaiz + ">", "application/xml; charset=utf-8");
        }
    }
}
