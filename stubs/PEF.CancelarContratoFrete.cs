// Stand-in for EDIWS PEF.asmx, operation CancelarContratoFrete: the PEF administrator cancels the freight contract (pagamentoeletronicofrete).
using System;
using System.Linq;

namespace Stubs
{
    public static class PEFCancelarContratoFrete
    {
        private static string Retorno(int pSituacaoEnvio, string pCodigoMensagem, string pMensagem)
        {
            return Servidor.Elementos("SituacaoEnvio", pSituacaoEnvio, "CodigoMensagemAdministradora", pCodigoMensagem, "MensagemCompleta", pMensagem, "PedagioValor", 0);
        }

        [Operacao("PEF.asmx", "CancelarContratoFrete")]
        public static string CancelarContratoFrete(Requisicao r)
        {
            int grupo = r.Inteiro("grupo"), empresa = r.Inteiro("empresa");
            long sequencia = r.Longo("sequencia");
            var pef = Banco.Consultar("SELECT dtcancelamento FROM pagamentoeletronicofrete WHERE grupo = @p0 AND empresa = @p1 AND sequencia = @p2", grupo, empresa, (int)sequencia).FirstOrDefault();
            if (pef == null)
            {
                return Retorno(2, "1", "Contrato de frete " + sequencia + " não encontrado.");
            }
            if (pef["dtcancelamento"] != null)
            {
                return Retorno(2, "2", "Contrato de frete " + sequencia + " já cancelado em " + pef["dtcancelamento"] + ".");
            }
            if (String.IsNullOrWhiteSpace(r.Texto("justificativa")))
            {
                return Retorno(2, "3", "Justificativa do cancelamento não informada.");
            }
            Banco.Executar("UPDATE pagamentoeletronicofrete SET dtcancelamento = now() WHERE grupo = @p0 AND empresa = @p1 AND sequencia = @p2", grupo, empresa, (int)sequencia);
            return Retorno(1, "0", "Contrato de frete " + sequencia + " cancelado.");
        }
    }
}
