// Stand-in for EDIWS IntegracaoValePedagio.asmx: transmission of a vale-pedágio to its administrator (valepedagio goes to situacaointerno 2).
using System;
using System.Linq;

namespace Stubs
{
    public static class IntegracaoValePedagio
    {
        [Operacao("IntegracaoValePedagio.asmx", "Transmitir")]
        public static string Transmitir(Requisicao r)
        {
            int grupo = r.Inteiro("grupo"), empresa = r.Inteiro("empresa"), filial = r.Inteiro("filial"), unidade = r.Inteiro("unidade");
            int diferenciador = r.Inteiro("diferenciadorSequencia"), sequencia = r.Inteiro("sequencia");
            var vale = Banco.Consultar("SELECT situacaointerno FROM valepedagio WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND diferenciadornumero = @p4 AND numero = @p5",
                grupo, empresa, filial, unidade, diferenciador, sequencia).FirstOrDefault();
            string chave = String.Format("{0}/{1}/{2}/{3}/{4}/{5}", grupo, empresa, filial, unidade, diferenciador, sequencia);
            if (vale == null)
            {
                return Servidor.Elementos("SituacaoEnvio", "Erro", "MensagemCompleta", "Vale pedágio " + chave + " não encontrado.");
            }
            if ((int)vale["situacaointerno"] != 1)
            {
                return Servidor.Elementos("SituacaoEnvio", "Erro", "MensagemCompleta", "Vale pedágio " + chave + " não está pendente de transmissão (situação " + vale["situacaointerno"] + ").");
            }
            Banco.Executar("UPDATE valepedagio SET situacaointerno = 2 WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND diferenciadornumero = @p4 AND numero = @p5",
                grupo, empresa, filial, unidade, diferenciador, sequencia);
            return Servidor.Elementos("SituacaoEnvio", "Sucesso", "MensagemCompleta", "Vale pedágio " + chave + " transmitido.");
        }
    }
}
