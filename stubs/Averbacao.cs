// Stand-in for EDIWS Averbacao.asmx, the gateway that averbs a document's transport insurance with the insurer.
// AverbarDocumento(chaveAcessoWebService, grupo, empresa, sequencia) averbs the averbacaoseguro row (grupo, empresa, sequencia),
// whatever its document: the key must be the company's empresa_configuracao.chaveacessowebservicedocumentoeletronico and the
// row must exist, else the request is refused (SOAP Fault). A row still to averb (situacao 1 or 3) gets situacao 2 (averbado),
// one more transmission attempt and a protocol made of the moment and its sequence; a row already averbado keeps its protocol.
using System;

namespace Stubs
{
    public static class Averbacao
    {
        [Operacao("Averbacao.asmx", "AverbarDocumento")]
        public static string AverbarDocumento(Requisicao r)
        {
            int grupo = r.Inteiro("grupo");
            int empresa = r.Inteiro("empresa");
            long sequencia = r.Longo("sequencia");
            string chave = r.Texto("chaveAcessoWebService");

            var configuracao = Banco.Consultar("SELECT chaveacessowebservicedocumentoeletronico AS chave FROM empresa_configuracao WHERE grupo = @p0 AND empresa = @p1", grupo, empresa);
            if (String.IsNullOrEmpty(chave) || configuracao.Count == 0 || (string)configuracao[0]["chave"] != chave)
            {
                throw new Recusa(String.Format("Chave de acesso do web service inválida para o grupo {0}, empresa {1}.", grupo, empresa));
            }

            var averbacao = Banco.Consultar("SELECT situacao, protocolo FROM averbacaoseguro WHERE grupo = @p0 AND empresa = @p1 AND sequencia = @p2", grupo, empresa, sequencia);
            if (averbacao.Count == 0)
            {
                throw new Recusa(String.Format("Averbação {0} do grupo {1}, empresa {2} não encontrada.", sequencia, grupo, empresa));
            }
            if (Convert.ToInt32(averbacao[0]["situacao"]) == 2)
            {
                return Servidor.Elementos("Erro", false, "Mensagem", "Documento já averbado, protocolo " + averbacao[0]["protocolo"] + ".");
            }

            string protocolo = DateTime.Now.ToString("yyyyMMddHHmmss") + sequencia.ToString("D10");
            Banco.Executar("UPDATE averbacaoseguro SET situacao = 2, protocolo = @p3, qtdtentativatransmissao = qtdtentativatransmissao + 1 WHERE grupo = @p0 AND empresa = @p1 AND sequencia = @p2",
                grupo, empresa, sequencia, protocolo);
            return Servidor.Elementos("Erro", false, "Mensagem", "Documento averbado, protocolo " + protocolo + ".");
        }
    }
}
