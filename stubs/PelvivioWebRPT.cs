// Stand-in for the PelvivioWebRPT report renderer (PelvivioWebRPT.asmx, operation GerarPDF): the real server renders
// the document's report; this stand-in answers a small valid one-page PDF that names the document asked for.
using System;
using System.Collections.Generic;
using System.Text;

namespace Stubs
{
    public static class PelvivioWebRPT
    {
        [Operacao("PelvivioWebRPT.asmx", "GerarPDF")]
        public static string GerarPDF(Requisicao r)
        {
            string chave = r.Texto("chaveAcesso");
            string numero = r.Texto("numero");
            if (String.IsNullOrEmpty(chave) && String.IsNullOrEmpty(numero))
            {
                return Servidor.Elementos("Situacao", "Erro", "Mensagem", "Documento não informado: sem chave de acesso e sem número.");
            }
            string documento = String.Format("Documento tipo {0} grupo {1} empresa {2} filial {3} unidade {4} serie {5} numero {6} chave {7}",
                r.Inteiro("tipoDocumento"), r.Inteiro("grupo"), r.Inteiro("empresa"), r.Texto("filial"), r.Texto("unidade"), r.Texto("serie"), numero, chave);
            return Servidor.Elementos("Situacao", "Sucesso", "Mensagem", "PDF gerado.", "Arquivo", Convert.ToBase64String(Pdf(documento)));
        }

        /// <summary>PDF 1.4 de uma página com uma linha de texto.</summary>
        private static byte[] Pdf(string pTexto)
        {
            string texto = pTexto.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            string conteudo = "BT /F1 10 Tf 40 800 Td (" + texto + ") Tj ET";
            var objetos = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + conteudo.Length + " >>\nstream\n" + conteudo + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var posicoes = new List<int>();
            for (int i = 0; i < objetos.Count; i++)
            {
                posicoes.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objetos[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objetos.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int posicao in posicoes)
            {
                pdf.Append(posicao.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objetos.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
