/*
 * Requests a document's PDF from the PelvivioWebRPT report service, using the identifying fields
 * of a queued e-mail entry, and wraps the returned bytes with a file name. GerarPDF never lets an
 * exception escape. On failure it returns null, puts the reason in the out parameter and writes a
 * log entry through plog.
 */
using System;
using Repositorio.DAL.Contexto;
using Repositorio.Entidades.Funcoes;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Services.WS.PelvivioWebRPT;

namespace Repositorio.Services.PelvivioProc
{
    /// <summary>Geração do PDF de um documento pelo renderizador de relatórios PelvivioWebRPT.</summary>
    public class PelvivioProc
    {
        public class ArquivoPDF
        {
            public string nomearquivo { get; set; }
            public byte[] conteudoarquivo { get; set; }
        }

        /// <summary>O PDF do documento pedido; null quando não pôde ser gerado (pEnderecoArquivoLocal diz por quê).</summary>
        public ArquivoPDF GerarPDF(fnc_avaproc_filaemail pFilaEmail, int pTipoArquivo, unidade_parametro pUnidadeParametro, string pCaminhoSistema, string pUrlWebRPT,
            out string pEnderecoArquivoLocal, Transacao pTransacao, LogIncluir plog, string pUrlEDIWS = null)
        {
            // Set first so that every path leaves the out value defined. It stays null on success
            // and carries the service or exception message on failure, not a path.
            pEnderecoArquivoLocal = null;
            try
            {
                PelvivioWebRPT pPelvivioWebRPT = new PelvivioWebRPT();
                // The service address comes from the caller for each call.
                pPelvivioWebRPT.Url = pUrlWebRPT;

                var pRetorno = pPelvivioWebRPT.GerarPDF(pFilaEmail.tipodocumento, pFilaEmail.tipodocumentoCCe, pFilaEmail.Grupo, pFilaEmail.Empresa, pFilaEmail.Filial, pFilaEmail.Unidade, pFilaEmail.CnpjCpfCodigoEmissor,
                    pFilaEmail.DiferenciadorNumero, pFilaEmail.Serie, pFilaEmail.NumeroSequencia, pFilaEmail.ChaveAcesso, pFilaEmail.EmissaoEletronica, pFilaEmail.CodigoUsuario, pTipoArquivo);

                // Only the Erro state counts as failure. Any other state falls through, and
                // pRetorno.Arquivo is used as the PDF.
                if (pRetorno.Situacao == Situacaoprocessamento.Erro)
                {
                    pEnderecoArquivoLocal = pRetorno.Mensagem;
                    // A failure reported by the service is logged as Warning, tagged with the
                    // document's identifying fields and its access key.
                    plog.GravarLog(enuTipoLog.Warning, this.ToString() + ".GerarPDF", pRetorno.Mensagem, Iint_tipodocumento: pFilaEmail.tipodocumento, Iint_grupo: pFilaEmail.Grupo, Iint_empresa: pFilaEmail.Empresa, Iint_filial: pFilaEmail.Filial, Iint_unidade: pFilaEmail.Unidade, Iint_diferenciadornumero: pFilaEmail.DiferenciadorNumero, Iint_serie: pFilaEmail.Serie, Ilng_numero: pFilaEmail.NumeroSequencia, Bkey: pFilaEmail.ChaveAcesso);
                    return null;
                }

                ArquivoPDF pArquivoPDF = new ArquivoPDF();
                // The access key names the file when it is present. Otherwise the name joins
                // tipodocumento, grupo, empresa, filial, unidade and NumeroSequencia, so 6, 1, 2,
                // 3, 4 and 150 give 6_1_2_3_4_150.pdf.
                if (!String.IsNullOrEmpty(pFilaEmail.ChaveAcesso))
                    pArquivoPDF.nomearquivo = pFilaEmail.ChaveAcesso + ".pdf";
                else
                    pArquivoPDF.nomearquivo = String.Format("{0}_{1}_{2}_{3}_{4}_{5}.pdf", pFilaEmail.tipodocumento, pFilaEmail.Grupo, pFilaEmail.Empresa, pFilaEmail.Filial, pFilaEmail.Unidade, pFilaEmail.NumeroSequencia);
                pArquivoPDF.conteudoarquivo = pRetorno.Arquivo;

                return pArquivoPDF;
            }
            catch (Exception ex)
            {
                pEnderecoArquivoLocal = ex.Message;
                // Exceptions, including those from the web call, are logged as Error with the same
                // identifying fields and the exception itself.
                plog.GravarLog(enuTipoLog.Error, this.ToString() + ".GerarPDF", Iint_tipodocumento: pFilaEmail.tipodocumento, Iint_grupo: pFilaEmail.Grupo, Iint_empresa: pFilaEmail.Empresa, Iint_filial: pFilaEmail.Filial, Iint_unidade: pFilaEmail.Unidade, Iint_diferenciadornumero: pFilaEmail.DiferenciadorNumero, Iint_serie: pFilaEmail.Serie, Ilng_numero: pFilaEmail.NumeroSequencia, Bkey: pFilaEmail.ChaveAcesso, e: ex);
                return null;
            }
        }
    }
}
