// Stand-in for EDIWS PelvivioRisk.asmx: the risk-management company cancels a gerenciamentorisco (its cancellation date is set).
using System;
using System.Linq;

namespace Stubs
{
    public static class PelvivioRisk
    {
        [Operacao("PelvivioRisk.asmx", "CancelarGerenciamentoRisco")]
        public static string CancelarGerenciamentoRisco(Requisicao r)
        {
            long sequencia = r.Longo("sequencia");
            var gr = Banco.Consultar("SELECT dtcancelamento FROM gerenciamentorisco WHERE sequencia = @p0", sequencia).FirstOrDefault();
            string mensagem;
            if (gr == null)
            {
                mensagem = "Gerenciamento de risco " + sequencia + " não encontrado.";
            }
            else if (gr["dtcancelamento"] != null)
            {
                mensagem = "Gerenciamento de risco " + sequencia + " já cancelado em " + gr["dtcancelamento"] + ".";
            }
            else if (String.IsNullOrWhiteSpace(r.Texto("justificativa")))
            {
                mensagem = "Justificativa do cancelamento não informada.";
            }
            else
            {
                Banco.Executar("UPDATE gerenciamentorisco SET dtcancelamento = now() WHERE sequencia = @p0", sequencia);
                mensagem = "Gerenciamento de risco " + sequencia + " cancelado.";
            }
            return Servidor.Elementos("Mensagem", mensagem);
        }
    }
}
