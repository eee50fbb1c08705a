// Stand-in for EDIWS DrateVioVirtual2.asmx: transmission of electronic-document lots to SEFAZ, their return, the query of one
// document and the NF-e download by access key (DistribuiçãoDFe). What SEFAZ and the EDIWS would record lands on the ERP's tables.
using System;
using System.Linq;
using System.Security;

namespace Stubs
{
    public static class DrateVioVirtual2
    {
        private static string Retorno(int pSituacaoProcessamento, string pMensagem)
        {
            return Servidor.Elementos("SituacaoProcessamento", pSituacaoProcessamento, "Mensagem", pMensagem);
        }

        /// <summary>A chave de acesso do webservice é a de empresa_configuracao do grupo/empresa.</summary>
        public static bool ChaveWebServiceValida(string pChave, int pGrupo, int pEmpresa)
        {
            return !String.IsNullOrEmpty(pChave) && Banco.Consultar("SELECT 1 FROM empresa_configuracao WHERE grupo = @p0 AND empresa = @p1 AND chaveacessowebservicedocumentoeletronico = @p2", pGrupo, pEmpresa, pChave).Count > 0;
        }

        [Operacao("DrateVioVirtual2.asmx", "EnviarLoteDocumentoEletronicoLote")]
        public static string EnviarLoteDocumentoEletronicoLote(Requisicao r)
        {
            int grupo = r.Inteiro("grupo"), empresa = r.Inteiro("empresa"), tipoDocumento = r.Inteiro("tipoDocumento");
            string uf = r.Texto("uf");
            long numeroLote = r.Longo("numeroLote");
            if (!ChaveWebServiceValida(r.Texto("chaveAcessoWebService"), grupo, empresa))
            {
                return Retorno(2, "Chave de acesso do webservice inválida para o grupo " + grupo + ", empresa " + empresa + ".");
            }
            var lote = Banco.Consultar("SELECT situacao, numeroreciboentrega FROM documentoeletronicolote WHERE grupo = @p0 AND empresa = @p1 AND uf = @p2 AND tipodocumento = @p3 AND numerolote = @p4",
                grupo, empresa, uf, tipoDocumento, numeroLote).FirstOrDefault();
            if (lote == null)
            {
                return Retorno(2, "Lote " + numeroLote + " não encontrado.");
            }
            if (Convert.ToInt32(lote["situacao"]) != 1)
            {
                return Retorno(2, "Lote " + numeroLote + " já transmitido, recibo " + lote["numeroreciboentrega"] + ".");
            }
            long recibo = Convert.ToInt64(Banco.Consultar("UPDATE documentoeletronicolote SET situacao = 2, numeroreciboentrega = (SELECT coalesce(max(numeroreciboentrega), 0) + 1 FROM documentoeletronicolote) " +
                "WHERE grupo = @p0 AND empresa = @p1 AND uf = @p2 AND tipodocumento = @p3 AND numerolote = @p4 RETURNING numeroreciboentrega", grupo, empresa, uf, tipoDocumento, numeroLote)[0]["numeroreciboentrega"]);
            Banco.Executar("UPDATE documentoeletronicolote_documento SET situacao = 2 WHERE grupo = @p0 AND empresa = @p1 AND uf = @p2 AND tipodocumento = @p3 AND numerolote = @p4 AND situacao = 1",
                grupo, empresa, uf, tipoDocumento, numeroLote);
            return Retorno(1, "Lote recebido com sucesso, recibo " + recibo + ".");
        }

        [Operacao("DrateVioVirtual2.asmx", "RetornoRecepcaoDocumentoEletronicoLote")]
        public static string RetornoRecepcaoDocumentoEletronicoLote(Requisicao r)
        {
            int grupo = r.Inteiro("grupo"), empresa = r.Inteiro("empresa"), tipoDocumento = r.Inteiro("tipoDocumento");
            long recibo = r.Longo("numeroRecibo");
            if (!ChaveWebServiceValida(r.Texto("chaveAcessoWebService"), grupo, empresa))
            {
                return Retorno(2, "Chave de acesso do webservice inválida para o grupo " + grupo + ", empresa " + empresa + ".");
            }
            var lote = Banco.Consultar("SELECT uf, numerolote FROM documentoeletronicolote WHERE grupo = @p0 AND empresa = @p1 AND tipodocumento = @p2 AND numeroreciboentrega = @p3 AND situacao IN (2, 3)",
                grupo, empresa, tipoDocumento, recibo).FirstOrDefault();
            if (lote == null)
            {
                return Retorno(2, "Recibo " + recibo + " não encontrado.");
            }
            // Every document of the lot is authorized here with status 100, whereas SEFAZ
            // validates each document and may reject it with another status code, which this stub
            // never returns.
            AutorizarDocumentos(grupo, empresa, lote["uf"], tipoDocumento, lote["numerolote"], recibo, "");
            Banco.Executar("UPDATE documentoeletronicolote SET situacao = 3 WHERE grupo = @p0 AND empresa = @p1 AND uf = @p2 AND tipodocumento = @p3 AND numerolote = @p4",
                grupo, empresa, lote["uf"], tipoDocumento, lote["numerolote"]);
            return Retorno(1, "LOTE PROCESSADO");
        }

        /// <summary>Autoriza os documentos do lote (ou só o da chave informada) com o protocolo recibo * 1000 + posição do documento no lote.</summary>
        private static void AutorizarDocumentos(object pGrupo, object pEmpresa, object pUF, object pTipoDocumento, object pNumeroLote, long pRecibo, string pChaveAcesso)
        {
            Banco.Executar("UPDATE documentoeletronicolote_documento d SET situacao = 3, descricaostatusresposta = '100 - Autorizado o uso, protocolo ' || (@p5 * 1000 + p.posicao) " +
                "FROM (SELECT chaveacesso, row_number() OVER (ORDER BY chaveacesso) AS posicao FROM documentoeletronicolote_documento " +
                "      WHERE grupo = @p0 AND empresa = @p1 AND uf = @p2 AND tipodocumento = @p3 AND numerolote = @p4) p " +
                "WHERE d.grupo = @p0 AND d.empresa = @p1 AND d.uf = @p2 AND d.tipodocumento = @p3 AND d.numerolote = @p4 AND d.chaveacesso = p.chaveacesso " +
                "AND d.situacao <> 3 AND (@p6 = '' OR d.chaveacesso = @p6)",
                pGrupo, pEmpresa, pUF, pTipoDocumento, pNumeroLote, pRecibo, pChaveAcesso);
        }

        [Operacao("DrateVioVirtual2.asmx", "ConsultarDocumentoEletronico")]
        public static string ConsultarDocumentoEletronico(Requisicao r)
        {
            string chaveAcesso = r.Texto("chaveAcesso");
            var documento = Banco.Consultar("SELECT d.grupo, d.empresa, d.uf, d.tipodocumento, d.numerolote, d.situacao, d.descricaostatusresposta, l.numeroreciboentrega " +
                "FROM documentoeletronicolote_documento d JOIN documentoeletronicolote l USING (grupo, empresa, uf, tipodocumento, numerolote) WHERE d.chaveacesso = @p0", chaveAcesso ?? "").FirstOrDefault();
            string situacao, mensagem;
            if (documento == null)
            {
                situacao = "ERRO";
                mensagem = "Documento " + chaveAcesso + " não encontrado.";
            }
            else if (!ChaveWebServiceValida(r.Texto("chaveAcessoWebService"), (int)documento["grupo"], (int)documento["empresa"]))
            {
                situacao = "ERRO";
                mensagem = "Chave de acesso do webservice inválida para o grupo " + documento["grupo"] + ", empresa " + documento["empresa"] + ".";
            }
            else if ((int)documento["situacao"] == 3)
            {
                situacao = "AUTORIZADO";
                mensagem = (string)documento["descricaostatusresposta"];
            }
            else if (documento["numeroreciboentrega"] == null)
            {
                situacao = "ERRO";
                mensagem = "Documento " + chaveAcesso + " não transmitido: o lote " + documento["numerolote"] + " não tem recibo.";
            }
            else
            {
                // o documento transmitido tem a sua situação na SEFAZ: autorizado, e a situação vai para o documento do lote
                AutorizarDocumentos(documento["grupo"], documento["empresa"], documento["uf"], documento["tipodocumento"], documento["numerolote"], (long)documento["numeroreciboentrega"], chaveAcesso);
                mensagem = Banco.Consultar("SELECT descricaostatusresposta FROM documentoeletronicolote_documento WHERE chaveacesso = @p0", chaveAcesso)[0]["descricaostatusresposta"] as string;
                situacao = "AUTORIZADO";
            }
            return "<retConsultaDocumento><chaveAcesso>" + SecurityElement.Escape(chaveAcesso) + "</chaveAcesso><situacao>" + situacao + "</situacao><mensagem>" + SecurityElement.Escape(mensagem) + "</mensagem></retConsultaDocumento>";
        }

        [Operacao("DrateVioVirtual2.asmx", "DownloadNFeDistribuicaoDFe")]
        public static string DownloadNFeDistribuicaoDFe(Requisicao r)
        {
            string mensagem;
            bool sucesso = ArmazenarXmlNFe(r.Inteiro("grupo"), r.Inteiro("empresa"), r.Inteiro("filial"), r.Texto("chaveAcesso"), out mensagem);
            return Servidor.Elementos("CodigoRetorno", sucesso, "DescricaoRetorno", mensagem);
        }

        /// <summary>Chave de NF-e: 44 dígitos, modelo 55 e dígito verificador (módulo 11, pesos 2 a 9).</summary>
        public static bool ChaveNFeValida(string pChave)
        {
            if (pChave == null || pChave.Length != 44 || !pChave.All(char.IsDigit) || pChave.Substring(20, 2) != "55")
            {
                return false;
            }
            int soma = 0;
            for (int i = 42, peso = 2; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1)
            {
                soma += (pChave[i] - '0') * peso;
            }
            int dv = 11 - soma % 11;
            return (dv >= 10 ? 0 : dv) == pChave[43] - '0';
        }

        /// <summary>Grava em xmldocumentoeletronico o XML da NF-e montado com os campos da própria chave (UF, emissão, CNPJ, série, número).</summary>
        public static bool ArmazenarXmlNFe(int pGrupo, int pEmpresa, int pFilial, string pChave, out string pMensagem)
        {
            if (!ChaveNFeValida(pChave))
            {
                pMensagem = "Chave de acesso " + pChave + " inválida.";
                return false;
            }
            if (Banco.Consultar("SELECT 1 FROM xmldocumentoeletronico WHERE chaveacesso = @p0", pChave).Count > 0)
            {
                pMensagem = "XML da chave de acesso " + pChave + " já armazenado.";
                return true;
            }
            string cnpj = pChave.Substring(6, 14);
            // The XML is assembled from the key alone. The emission date becomes the first day of
            // the key's month at midnight, and there are no items, totals or signature, whereas a
            // DistribuiçãoDFe download yields the issuer's full signed nfeProc.
            string xml = "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe><infNFe Id=\"NFe" + pChave + "\" versao=\"4.00\"><ide>" +
                "<cUF>" + pChave.Substring(0, 2) + "</cUF><cNF>" + pChave.Substring(35, 8) + "</cNF><mod>55</mod><serie>" + int.Parse(pChave.Substring(22, 3)) + "</serie>" +
                "<nNF>" + int.Parse(pChave.Substring(25, 9)) + "</nNF><dhEmi>20" + pChave.Substring(2, 2) + "-" + pChave.Substring(4, 2) + "-01T00:00:00-03:00</dhEmi>" +
                "<tpEmis>" + pChave.Substring(34, 1) + "</tpEmis><cDV>" + pChave.Substring(43, 1) + "</cDV></ide><emit><CNPJ>" + cnpj + "</CNPJ></emit></infNFe></NFe>" +
                "<protNFe versao=\"4.00\"><infProt><chNFe>" + pChave + "</chNFe><cStat>100</cStat></infProt></protNFe></nfeProc>";
            Banco.Executar("INSERT INTO xmldocumentoeletronico (grupo, empresa, filial, sequencia, dtinc, tipodocumento, tipoinclusao, operacao, chaveacesso, cnpjcpfcodigoemissor, versaolayout, conteudoxml, emissaoterceiro, geradodocumentoidee, cancelardocumentoidee) " +
                "SELECT @p0, @p1, @p2, s.sequencia, now(), 12, 1, 1, @p3, @p4, '4.00', @p5, 1, 0, 0 FROM fnc_sequence('xmldocumentoeletronico', @p0, @p1, @p2) s",
                pGrupo, pEmpresa, pFilial, pChave, cnpj, xml);
            pMensagem = "XML da chave de acesso " + pChave + " armazenado.";
            return true;
        }
    }
}
