/*
 * Integration tests that run the XML distribution service against a real database, a stub web
 * service and an FTP directory, all located through environment variables. Each test starts from a
 * cleaned state made by the constructor, seeds documents and queue rows with the helper methods,
 * and writes service parameters. It then either runs the full threaded service through Rodar until
 * a database condition holds, or calls one job method directly through Trabalhar. Assertions read
 * back queue states, log rows, written files and zip contents. xUnit builds a new instance for
 * each test, so the cleanup and the per-instance temp folder keep tests apart.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Repositorio.DAL.Contexto;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Services.PelvivioXmlDistribuicao;
using Xunit;

namespace Repositorio.Services.Tests
{
    /// <summary>O serviço XmlDistribuicao (CopiaXmlDistribuicao): cópia de XML e FTP, cópia de PDF, fila de download do SAC e sincronização do armazenamento.</summary>
    public class XmlDistribuicaoTests : IDisposable
    {
        /// <summary>
        /// Service code passed to Banco.Parametro; the cleanup and Log queries repeat the literal
        /// 3, so these values must change together.
        /// </summary>
        private const int Servico = 3;
        /// <summary>
        /// Issuer CNPJ, used in the branch row, in every generated key and in the emit block of
        /// each XML.
        /// </summary>
        private const string Emitente = "60000000000160";
        /// <summary>
        /// CT-e sender CNPJ; with PastaPorCliente_CTe = 1 the folder test expects it as the client
        /// folder name.
        /// </summary>
        private const string Remetente = "61111111000161";
        private const string Destinatario = "62222222000162";
        /// <summary>
        /// A new folder for each test instance; the "N" format gives 32 hex digits with no hyphens,
        /// so the name is valid on any file system.
        /// </summary>
        private readonly string cPasta = Path.Combine(Path.GetTempPath(), "xmldistribuicao-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Renderer endpoint on the stub server whose port comes from STUBPORT; the SAC and PDF
        /// tests point PelvivioWebRPT_Url here.
        /// </summary>
        private static readonly string cUrlWebRPT = "http://127.0.0.1:" + Environment.GetEnvironmentVariable("STUBPORT") + "/PelvivioWebRPT.asmx";

        public XmlDistribuicaoTests()
        {
            // These tables are emptied completely, because their rows carry no group 600 filter.
            foreach (string tabela in new[] { "filaxmldistribuicao", "sac_solicitacaodownload", "sac_solicitacaodownloaddocumento", "sac_solicitacaodownloadlog", "armazenamentosincronizacao", "aboutjetclass" })
            {
                Banco.Executar("DELETE FROM " + tabela);
            }
            // Only group 600 rows are removed, which leaves other groups' data in the shared
            // database untouched.
            foreach (string tabela in new[] { "xmldocumentoeletronico", "documentoeletronicolote", "conhecimento", "unidade_parametro", "filial", "fatura" })
            {
                Banco.Executar("DELETE FROM " + tabela + " WHERE grupo = 600");
            }
            Banco.Executar("DELETE FROM logservico WHERE codigoservico = 3");
            Banco.Executar("DELETE FROM gerenciamentoservico_parametro WHERE codigoservico = 3");
            // The only branch of group 600, with the issuer CNPJ, recreated before every test.
            Banco.Executar("INSERT INTO filial (grupo, empresa, codigo, cnpj, ativoinativo) VALUES (600, 1, 1, '" + Emitente + "', 1)");
            Directory.CreateDirectory(cPasta);
        }

        public void Dispose()
        {
            Directory.Delete(cPasta, true);
        }

        /// <summary>
        /// Takes name/value pairs and writes each pair as a parameter of service 3; with an odd
        /// count the last name is skipped, e.g. five arguments write pairs (0,1) and (2,3) only.
        /// </summary>
        private static void Parametros(params string[] pNomesValores)
        {
            for (int i = 0; i + 1 < pNomesValores.Length; i += 2)
            {
                Banco.Parametro(Servico, pNomesValores[i], pNomesValores[i + 1]);
            }
        }

        /// <summary>
        /// Builds a 44-digit key as "351901" (6) + issuer CNPJ (14) + model (2) + number padded to
        /// 22 digits; Chave("57", 601) ends in nineteen zeros followed by 601.
        /// </summary>
        private static string Chave(string pModelo, int pNumero)
        {
            return "351901" + Emitente + pModelo + pNumero.ToString("D22");
        }

        /// <summary>O documento e o seu XML gravado, como a importação/download deixa em xmldocumentoeletronico.</summary>
        private static string Documento(int pTipoDocumento, int pNumero, bool pCancelado = false)
        {
            // Type 142 gets model 58 and an MDF-e document; every other type gets model 57 and a
            // CT-e with sender and recipient.
            string chave = Chave(pTipoDocumento == 142 ? "58" : "57", pNumero);
            string xml = pTipoDocumento == 142
                ? "<mdfeProc xmlns=\"http://www.portalfiscal.inf.br/mdfe\"><MDFe><infMDFe Id=\"MDFe" + chave + "\"><emit><CNPJ>" + Emitente + "</CNPJ></emit></infMDFe></MDFe></mdfeProc>"
                : "<cteProc xmlns=\"http://www.portalfiscal.inf.br/cte\"><CTe><infCte Id=\"CTe" + chave + "\"><emit><CNPJ>" + Emitente + "</CNPJ></emit><rem><CNPJ>" + Remetente +
                  "</CNPJ></rem><dest><CNPJ>" + Destinatario + "</CNPJ></dest></infCte></CTe></cteProc>";
            // The XML is inlined in a single-quoted SQL literal, which works because it contains
            // only double quotes. The number also serves as the row's sequence. A cancelled
            // document gets a date, a protocol and a motive containing '&', which the folder test
            // later reads back from the escaped cancellation XML.
            Banco.Executar(String.Format("INSERT INTO xmldocumentoeletronico (grupo, empresa, filial, sequencia, dtinc, tipodocumento, tipoinclusao, operacao, chaveacesso, conteudoxml, emissaoterceiro, " +
                "geradodocumentoidee, cancelardocumentoidee, dtcancelamento, numeroprotocolocancelamento, motivocancelamento) VALUES (600, 1, 1, {0}, now(), {1}, 1, 1, '{2}', '{3}', 2, 1, 2, {4}, {5}, {6})",
                pNumero, pTipoDocumento, chave, xml, pCancelado ? "now()" : "NULL", pCancelado ? "135190000000001" : "NULL", pCancelado ? "'Erro & valor'" : "NULL"));
            // Positional insert that depends on the table's column order; ON CONFLICT DO NOTHING
            // lets the same type and number be seeded again without failing.
            Banco.Executar(String.Format("INSERT INTO documentoeletronicolote VALUES (600, 1, 'SP', {0}, {1}, 1, 1, 3, NULL, NULL) ON CONFLICT DO NOTHING", pTipoDocumento, pNumero));
            // Only type 6 also gets a conhecimento row carrying sender, recipient and, when
            // cancelled, a cancellation date.
            if (pTipoDocumento == 6)
            {
                Banco.Executar(String.Format("INSERT INTO conhecimento VALUES (600, 1, 1, 1, 1, 1, {0}, 1, 1, '{1}', '{2}', '{3}', '{3}', 1, 1, {4})", pNumero, chave, Remetente, Destinatario, pCancelado ? "now()" : "NULL"));
            }
            return chave;
        }

        /// <summary>
        /// Enqueues one item for the group 600 issuer branch. The number also becomes numerolote,
        /// and only tipo 2 items get sequenciaevento 1, as the cancellation item in the folder test
        /// uses.
        /// </summary>
        private static void Fila(int pSequencia, int pTipo, int pTipoDocumento, int pNumero, string pChave, int pSituacao, int pSituacaoPDF, int pUnidade = 1)
        {
            Banco.Executar(String.Format("INSERT INTO filaxmldistribuicao (sequencia, tipo, situacao, situacaopdf, tipodocumento, grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero, " +
                "chaveacesso, uf, numerolote, sequenciaevento) VALUES ({0}, {1}, {2}, {3}, {4}, 600, 1, 1, {5}, '{6}', 1, 1, {7}, '{8}', 'SP', {7}, {9})",
                pSequencia, pTipo, pSituacao, pSituacaoPDF, pTipoDocumento, pUnidade, Emitente, pNumero, pChave, pTipo == 2 ? "1" : "NULL"));
        }

        /// <summary>
        /// Unit parameters exist only for unit 1, so a queue item for unit 2 has none; the refusal
        /// test uses this case.
        /// </summary>
        private static void UnidadeParametro(int pTipoDocumento)
        {
            Banco.Executar("INSERT INTO unidade_parametro VALUES (600, 1, 1, 1, " + pTipoDocumento + ", 1, 2, NULL, NULL, NULL, 2, NULL, 1, 2, 2, NULL)");
        }

        /// <summary>
        /// Counts service 3 log rows whose message matches pMensagem as a LIKE pattern and whose
        /// parameters contain pParametros. Both are concatenated raw, so a '%' in either acts as a
        /// wildcard, e.g. "Message: %".
        /// </summary>
        private static int Log(string pMensagem, string pParametros = "")
        {
            return Banco.Escalar<int>("SELECT count(*) FROM logservico WHERE codigoservico = 3 AND mensagem LIKE '" + pMensagem + "' AND coalesce(parametros, '') LIKE '%" + pParametros + "%'");
        }

        /// <summary>Como o início roda o serviço: ExecutarProcedimento inicia as threads dos trabalhos ligados; pronto o trabalho, os parâmetros
        /// desligados e bNonStop = false fazem as threads terminar na volta seguinte (intervalos 0 nos parâmetros), e são esperadas.</summary>
        private static void Rodar(Func<bool> pPronto)
        {
            var servico = (CopiaXmlDistribuicao)Program.CriarServico("XmlDistribuicao");
            // Keeps the started job threads looping while the test polls.
            servico.bNonStop = true;
            try
            {
                Program.Executar(servico);
                // After 30 seconds the wait gives up without failing; the assertions that follow
                // then report the state that was actually reached.
                var limite = DateTime.Now.AddSeconds(30);
                while (!pPronto() && DateTime.Now < limite)
                {
                    Thread.Sleep(200);
                }
            }
            finally
            {
                // All five job flags are switched off on the running service's own parameter
                // object, so each thread sees them at its next pass.
                var p = servico.ParametroSistema;
                p.XMLDistribuicao_Salvar = p.FTP_Enviar = p.PDF_Salvar = p.processarSACFilaDownload = p.processarSincronizacaoArmazenamento = false;
                servico.bNonStop = false;
                Program.Executar(servico);
                // Reads the private thread-control list by reflection and joins the thread held by
                // each entry. This makes sure no job is still writing when the next test's
                // constructor clears the tables.
                foreach (object controle in (IEnumerable)typeof(CopiaXmlDistribuicao).GetField("ControleExecucaoThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(servico))
                {
                    ((Thread)controle.GetType().GetProperty("thrd").GetValue(controle)).Join();
                }
            }
        }

        /// <summary>Um trabalho chamado como a sua thread o chama, com os parâmetros gravados.</summary>
        private static void Trabalhar(Action<CopiaXmlDistribuicao, Transacao, LogIncluir> pTrabalho)
        {
            // No threads are started here; the job method runs once on the caller's thread.
            var servico = new CopiaXmlDistribuicao();
            using (var transacao = new Transacao())
            {
                // The log writer shares the transaction's context, and GravaLog is installed as
                // the transaction's procedure log so that failures inside the job end up in
                // logservico.
                var plog = new LogIncluir(enuCodigoServico.Pelvivio_XMLDISTRIBUICAOService, "Pelvivio_XMLDistribuicaoService", "ServicoCopiaXMLDistribuicao", transacao.getContext());
                transacao.SetProcedureLog(plog.GravaLog);
                // Parameters are loaded from the database at this point, so a test must call
                // Parametros before Trabalhar.
                servico.ParametroSistema = new Pelvivio_XMLDISTRIBUICAOService("Pelvivio_XMLDistribuicaoService", "ServicoCopiaXMLDistribuicao", transacao.getContext());
                pTrabalho(servico, transacao, plog);
            }
        }

        [Fact]
        public void XMLDistribuicao_grava_o_XML_na_pasta_envia_o_zip_por_FTP_e_marca_ou_exclui_o_item()
        {
            // Directory where the local FTP server stores received files; it is read directly to
            // inspect the uploaded zip.
            string ftp = Environment.GetEnvironmentVariable("FTP_DIR");
            // Zips already present are recorded so that Except can isolate the single file this
            // run produced.
            var zipsAntes = Directory.GetFiles(ftp, "*.zip");
            string chave1 = Documento(6, 601);
            string chave2 = Documento(6, 602);
            // Item 601 has its PDF state already at 4, while item 602 still has a PDF pending (1);
            // both have their XML pending.
            Fila(601, 1, 6, 601, chave1, 1, 4);
            Fila(602, 1, 6, 602, chave2, 1, 1);
            Parametros("XMLDistribuicao_Salvar", "true", "XMLDistribuicao_Caminho", cPasta, "FTP_Enviar", "true", "FTP_Endereco", "127.0.0.1:" + Environment.GetEnvironmentVariable("FTPPORT"),
                "FTP_XMLPORARQUIVOCOMPACTADO", "10", "ExcluirItemFilaAposProcessado", "true", "TempoPadraoProcessamento", "0");

            // The wait ends once no item has XML state 1 any longer.
            Rodar(() => Banco.Escalar<int>("SELECT count(*) FROM filaxmldistribuicao WHERE situacao = 1") == 0);

            Assert.Contains("infCte", File.ReadAllText(Path.Combine(cPasta, chave1 + "-cte.xml")));
            Assert.True(File.Exists(Path.Combine(cPasta, chave2 + "-cte.xml")));
            // Exactly one new compacted zip must appear, so both XMLs travel in the same archive.
            string zip = Directory.GetFiles(ftp, "*_XmlCompactado.zip").Except(zipsAntes).Single();
            using (var arquivo = ZipFile.OpenRead(zip))
            {
                // Entry names are sorted before comparing, because the order inside the archive is
                // not asserted.
                Assert.Equal(new[] { chave1 + "-cte.xml", chave2 + "-cte.xml" }, arquivo.Entries.Select(e => e.Name).OrderBy(n => n));
                using (var leitor = new StreamReader(arquivo.Entries.First(e => e.Name.StartsWith(chave2)).Open()))
                {
                    Assert.Contains("CTe" + chave2, leitor.ReadToEnd());
                }
            }
            // PDF já resolvido (4): o item sai da fila; PDF pendente: fica, com o XML gerado
            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM filaxmldistribuicao WHERE sequencia = 601"));
            Assert.Equal(2, Banco.Escalar<int>("SELECT situacao FROM filaxmldistribuicao WHERE sequencia = 602"));
        }

        [Fact]
        public void CopiaPDF_grava_o_PDF_do_renderizador_em_PDF_Caminho()
        {
            string chave = Documento(6, 611);
            // Without unit parameters for type 6 the PDF job refuses the item, as the refusal test
            // shows.
            UnidadeParametro(6);
            // The XML is already done (2) and the PDF is pending (1).
            Fila(611, 1, 6, 611, chave, 2, 1);
            Parametros("PDF_Salvar", "true", "PDF_Caminho", cPasta, "DrateVioCaminhoSistema", cPasta, "PelvivioWebRPT_Url", cUrlWebRPT, "TempoPadraoProcessamento", "0");

            // Waits for any change from 1; the next assertion then separates success (2) from the
            // retry state 3 that the renderer-down test produces.
            Rodar(() => Banco.Escalar<int>("SELECT situacaopdf FROM filaxmldistribuicao WHERE sequencia = 611") != 1);

            Assert.Equal(2, Banco.Escalar<int>("SELECT situacaopdf FROM filaxmldistribuicao WHERE sequencia = 611"));
            string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(cPasta, chave + ".pdf")));
            Assert.StartsWith("%PDF-", pdf);
            // The stub renderer writes the access key into the PDF text, which proves that the
            // request carried the right document.
            Assert.Contains("chave " + chave, pdf);
        }

        [Fact]
        public void SAC_preenche_XML_PDF_e_fatura_registra_a_falha_no_log_da_solicitacao_e_exclui_a_expirada()
        {
            string chave = Documento(6, 621);
            // Invoice 9621, which document 621 requests through its invoice columns.
            Banco.Executar("INSERT INTO fatura VALUES (600, 1, 1, 1, 9621, 1, NULL, 1)");
            // Request 620 expires tomorrow and 629 expired a minute ago; only 620 must survive the
            // run.
            Banco.Executar("INSERT INTO sac_solicitacaodownload VALUES (620, now() + interval '1 day'), (629, now() - interval '1 minute')");
            // Document 621 asks for XML, PDF and invoice (state 1 each). Document 622 asks only
            // for XML, and its key has no stored XML, so that request must fail.
            Banco.Executar("INSERT INTO sac_solicitacaodownloaddocumento (id, idsolicitacao, tipodocumento, grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, chaveacesso, " +
                "situacaoxml, situacaoxmlcancelamento, situacaopdf, situacaofatura, filialfatura, unidadefatura, diferenciadornumerofatura, numerofatura, sequenciafatura) VALUES " +
                "(621, 620, 6, 600, 1, 1, 1, 1, 1, 621, '" + chave + "', 1, 0, 1, 1, 1, 1, 1, 9621, 9621), " +
                "(622, 620, 6, 600, 1, 1, 1, 1, 1, 622, '" + Chave("57", 622) + "', 1, 0, 0, 0, NULL, NULL, NULL, NULL, NULL)");
            Parametros("processarSACFilaDownload", "true", "TempoPadraoSACFilaDownload", "0", "PelvivioWebRPT_Url", cUrlWebRPT);

            // Waits until no document has any of the three parts still at state 1.
            Rodar(() => Banco.Escalar<int>("SELECT count(*) FROM sac_solicitacaodownloaddocumento WHERE 1 IN (situacaoxml, situacaopdf, situacaofatura)") == 0);

            // Every part of 621 ends at state 3 with its file name; the invoice PDF name is
            // asserted exactly as the service builds it.
            Assert.Equal("3|" + chave + "-cte.xml|3|" + chave + ".pdf|3|7_600_1_1_1_9621.pdf", Banco.Escalar<string>("SELECT concat_ws('|', situacaoxml, nomearquivoxml, situacaopdf, " +
                "nomearquivopdfdocumento, situacaofatura, nomearquivopdffatura) FROM sac_solicitacaodownloaddocumento WHERE id = 621"));
            // Checks the stored bytes: the XML contains the CT-e Id, the document PDF starts with
            // "%PDF-", and the invoice PDF contains its number.
            Assert.True(Banco.Escalar<bool>("SELECT conteudoarquivoxml LIKE '%<infCte Id=\"CTe" + chave + "\">%' AND convert_from(substr(conteudoarquivopdfdocumento, 1, 5), 'SQL_ASCII') = '%PDF-' " +
                "AND position(convert_to('numero 9621', 'UTF8') in conteudoarquivopdffatura) > 0 FROM sac_solicitacaodownloaddocumento WHERE id = 621"));
            Assert.Equal(2, Banco.Escalar<int>("SELECT situacaoxml FROM sac_solicitacaodownloaddocumento WHERE id = 622"));
            // The failure is recorded against both the request and the document id, with tipolog 2
            // and lido 2.
            Assert.Equal(1, Banco.Escalar<int>("SELECT count(*) FROM sac_solicitacaodownloadlog WHERE idsolicitacaodownload = 620 AND idsolicitacaodownloaddoc = 622 AND tipolog = 2 AND lido = 2 AND mensagem LIKE 'Message: %'"));
            // The expired request 629 has been deleted and 620 remains.
            Assert.Equal("620", Banco.Escalar<string>("SELECT string_agg(id::text, ',') FROM sac_solicitacaodownload"));
        }

        [Fact]
        public void ArmazenamentoSincronizacao_envia_cada_linha_pendente_ao_DratevioIWS_que_a_marca()
        {
            // The single aboutjetclass row supplies the base URL where the service looks for
            // DratevioIWS.
            Banco.Executar("INSERT INTO aboutjetclass VALUES ('http://127.0.0.1:" + Environment.GetEnvironmentVariable("STUBPORT") + "')");
            // Rows 631 and 632 are pending; 633 is already at 2 and must stay there.
            Banco.Executar("INSERT INTO armazenamentosincronizacao VALUES (631, 1), (632, 1), (633, 2)");
            Parametros("processarSincronizacaoArmazenamento", "true", "TempoPadraoSincronizacaoArmazenamento", "0");

            Rodar(() => Banco.Escalar<int>("SELECT count(*) FROM armazenamentosincronizacao WHERE situacao = 1") == 0);

            Assert.Equal("631:2,632:2,633:2", Banco.Escalar<string>("SELECT string_agg(id || ':' || situacao, ',' ORDER BY id) FROM armazenamentosincronizacao"));
            // A successful pass writes no log rows of types 2 or 3.
            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM logservico WHERE codigoservico = 3 AND tipolog IN (2, 3)"));
        }

        [Fact]
        public void ArmazenamentoSincronizacao_nao_deixa_conexoes_abertas_com_o_DratevioIWS()
        {
            Banco.Executar("INSERT INTO aboutjetclass VALUES ('http://127.0.0.1:" + Environment.GetEnvironmentVariable("STUBPORT") + "')");
            // One hundred pending rows, enough for leaked connections to show up as a clear rise
            // in open descriptors.
            Banco.Executar("INSERT INTO armazenamentosincronizacao SELECT g, 1 FROM generate_series(1, 100) g");
            // Counts this process's open file descriptors through /proc/self/fd, which works only
            // on Linux.
            int descritores = Directory.GetFileSystemEntries("/proc/self/fd").Length;

            Trabalhar((s, t, l) => s.ExecutarProcedimentoArmazenamentoSincronizacao(t, l));

            Assert.Equal(0, Banco.Escalar<int>("SELECT count(*) FROM armazenamentosincronizacao WHERE situacao = 1"));
            // After 100 calls the descriptor count may grow by at most 10; the lower bound allows
            // descriptors closed elsewhere in the meantime.
            Assert.InRange(Directory.GetFileSystemEntries("/proc/self/fd").Length - descritores, -100, 10);
        }

        [Fact]
        public void ArmazenamentoSincronizacao_sem_url_aborta_e_a_falha_de_transmissao_e_registrada_com_o_id_da_linha()
        {
            // No aboutjetclass row exists yet, so the first run cannot find a URL and aborts.
            Banco.Executar("INSERT INTO armazenamentosincronizacao VALUES (641, 1)");

            Trabalhar((s, t, l) => s.ExecutarProcedimentoArmazenamentoSincronizacao(t, l));
            Assert.Equal(1, Log("Processo Abortado! Não foi possível determinar a url do DratevioIWS"));

            // Port 1 refuses connections, so the call fails; the row stays at 1 and the log names
            // its id.
            Banco.Executar("INSERT INTO aboutjetclass VALUES ('http://127.0.0.1:1/DratevioIWS')");
            Trabalhar((s, t, l) => s.ExecutarProcedimentoArmazenamentoSincronizacao(t, l));
            Assert.Equal(1, Log("Message: %", "chave=641"));
            Assert.Equal(1, Banco.Escalar<int>("SELECT situacao FROM armazenamentosincronizacao WHERE id = 641"));
        }

        [Fact]
        public void CopiaPDF_recusa_tipo_nao_homologado_e_item_sem_parametros_da_unidade_e_segue_com_os_outros()
        {
            UnidadeParametro(6);
            // Type 12 with a model 55 key is a type the PDF job refuses.
            Fila(651, 1, 12, 651, Chave("55", 651), 2, 1);
            // This item uses unit 2, which has no unit parameters.
            Fila(652, 1, 6, 652, Documento(6, 652), 2, 1, 2);
            string chave = Documento(6, 653);
            Fila(653, 1, 6, 653, chave, 2, 1);
            Parametros("PDF_Salvar", "true", "PDF_Caminho", cPasta, "DrateVioCaminhoSistema", cPasta, "PelvivioWebRPT_Url", cUrlWebRPT);

            Trabalhar((s, t, l) => s.ExecutarProcedimentoCopiaPDF(t, l));

            Assert.Equal(1, Log("Processo Abortado! Tipo de Documento: 12 não homologado para geração de PDF.", "sequencia=651"));
            Assert.Equal(1, Log("Processo Abortado! Tipo de Documento: 6, Grupo: 600, Empresa: 1, Filial: 1, Unidade 2 não possui parametros da unidade definidos.", "sequencia=652"));
            // Both refused items keep PDF state 1, while 653 is processed in the same pass.
            Assert.Equal("651:1,652:1,653:2", Banco.Escalar<string>("SELECT string_agg(sequencia || ':' || situacaopdf, ',' ORDER BY sequencia) FROM filaxmldistribuicao"));
            // Only the valid item produces a file in the folder.
            Assert.Equal(new[] { chave + ".pdf" }, Directory.GetFiles(cPasta).Select(Path.GetFileName));
        }

        [Fact]
        public void CopiaPDF_com_o_renderizador_fora_marca_o_item_para_reprocessar()
        {
            UnidadeParametro(6);
            Fila(661, 1, 6, 661, Documento(6, 661), 2, 1);
            // Port 1 makes the renderer call fail with a WebException.
            Parametros("PDF_Salvar", "true", "PDF_Caminho", cPasta, "DrateVioCaminhoSistema", cPasta, "PelvivioWebRPT_Url", "http://127.0.0.1:1/PelvivioWebRPT.asmx");

            Trabalhar((s, t, l) => s.ExecutarProcedimentoCopiaPDF(t, l));

            // The failed item moves to 3 rather than staying at 1.
            Assert.Equal(3, Banco.Escalar<int>("SELECT situacaopdf FROM filaxmldistribuicao WHERE sequencia = 661"));
            Assert.Equal(1, Log("Processo Abortado! Ocorreu um erro ao gerar o PDF.", "sequencia=661"));
            Assert.Equal(1, Banco.Escalar<int>("SELECT count(*) FROM logservico WHERE codigoservico = 3 AND rotina LIKE '%PelvivioProc.GerarPDF' AND excecao LIKE '%WebException%'"));
            Assert.Empty(Directory.GetFiles(cPasta));
        }

        [Fact]
        public void XMLDistribuicao_compoe_a_pasta_por_emitente_documento_e_cliente_inclusive_no_cancelamento_e_segue_apos_item_sem_XML()
        {
            // A cancelled CT-e, so a cancellation file is written next to the document.
            string cte = Documento(6, 671, true);
            string mdfe = Documento(142, 672);
            Fila(671, 1, 6, 671, cte, 1, 4);
            // A tipo 2 item for the same CT-e 671, which yields the -canc.xml file.
            Fila(672, 2, 6, 671, cte, 1, 4);
            // This key has no stored XML; the item must be logged and left at 1 without stopping
            // the items after it.
            Fila(673, 1, 6, 673, Chave("57", 673), 1, 4);
            Fila(674, 1, 142, 672, mdfe, 1, 4);
            // Folders are nested as issuer, then document kind, then client; for the CT-e the
            // client is the sender.
            Parametros("XMLDistribuicao_Salvar", "true", "XMLDistribuicao_Caminho", cPasta, "XMLDistribuicao_PastaPorEmitente", "true", "XMLDistribuicao_PastaPorDocumento", "true",
                "XMLDistribuicao_PastaPorCliente", "true", "XMLDistribuicao_PastaPorCliente_CTe", "1");

            Trabalhar((s, t, l) => s.ExecutarProcedimentoXMLDistribuicao(t, l));

            string pastaCTe = Path.Combine(cPasta, Emitente, "CTe", Remetente);
            Assert.Equal(new[] { cte + "-canc.xml", cte + "-cte.xml" }, Directory.GetFiles(pastaCTe).Select(Path.GetFileName).OrderBy(n => n));
            // For the MDF-e the client folder is the issuer's own CNPJ.
            Assert.True(File.Exists(Path.Combine(cPasta, Emitente, "MDFe", Emitente, mdfe + "-mdfe.xml")));
            var cancelamento = new XmlDocument();
            cancelamento.Load(Path.Combine(pastaCTe, cte + "-canc.xml"));
            // The cancellation XML carries key, event type, protocol and justification; "Erro &
            // valor" comes back intact after XML escaping.
            Assert.Equal("procEventoCTe|" + cte + "|110111|135190000000001|Erro & valor", cancelamento.DocumentElement.Name + "|" +
                String.Join("|", new[] { "chCTe", "tpEvento", "nProt", "xJust" }.Select(n => cancelamento.GetElementsByTagName(n)[0].InnerText)));
            // o item sem XML é registrado e fica na fila; sem FTP, os outros são marcados como processados
            Assert.Equal(1, Banco.Escalar<int>("SELECT count(*) FROM logservico WHERE codigoservico = 3 AND rotina LIKE '%.Consultar' AND excecao LIKE '%NullReferenceException%'"));
            // With no FTP configured, processed items are marked 2, while 673, the item without
            // XML, stays at 1.
            Assert.Equal("671:2,672:2,673:1,674:2", Banco.Escalar<string>("SELECT string_agg(sequencia || ':' || situacao, ',' ORDER BY sequencia) FROM filaxmldistribuicao"));
        }
    }
}
