using System;
using Repositorio.DAL.Contexto;
using Repositorio.Entidades.Funcoes;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;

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
            throw new NotImplementedException("issue 6");
        }
    }
}
