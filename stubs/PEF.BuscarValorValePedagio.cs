// Stand-in for EDIWS PEF.asmx BuscarValorValePedagio: the freight-payment administradora's quote of the vale pedágio
// of a route for a vehicle category.
// Rule: route (trajeto) N crosses (N % 10) + 1 toll plazas; each plaza charges 6.40 per unit of the vehicle category
// (categoriaVeiculo, the administradora's category, 1..n); idaVolta "1" (round trip) doubles it:
//     PedagioValor = ((trajeto % 10) + 1) * categoriaVeiculo * 6.40 * (idaVolta == "1" ? 2 : 1)
// answered with CodigoMensagemAdministradora "0" and SituacaoEnvio 1. Refused by the administradora (SituacaoEnvio 2,
// PedagioValor 0): categoriaVeiculo <= 0 -> code "1", trajeto <= 0 -> code "2", administradora <= 0 -> code "3".
// grupo, empresa, filial, unidade and tipoConsulta only appear in the message.
namespace Stubs
{
    public static class PEFBuscarValorValePedagio
    {
        [Operacao("PEF.asmx", "BuscarValorValePedagio")]
        public static string BuscarValorValePedagio(Requisicao r)
        {
            int categoria = r.Inteiro("categoriaVeiculo");
            int trajeto = r.Inteiro("trajeto");
            int administradora = r.Inteiro("administradora");
            string codigo = categoria <= 0 ? "1" : trajeto <= 0 ? "2" : administradora <= 0 ? "3" : "0";
            if (codigo != "0")
            {
                string motivo = codigo == "1" ? "categoria do veículo " + categoria + " inválida" : codigo == "2" ? "trajeto " + trajeto + " inválido" : "administradora " + administradora + " inválida";
                return Servidor.Elementos("SituacaoEnvio", 2, "CodigoMensagemAdministradora", codigo, "MensagemCompleta", "Valor do vale pedágio não calculado: " + motivo + ".", "PedagioValor", 0);
            }
            int pracas = (trajeto % 10) + 1;
            decimal valor = pracas * categoria * 6.40m * (r.Texto("idaVolta") == "1" ? 2 : 1);
            string mensagem = string.Format("Vale pedágio do trajeto {0} ({1} praças), categoria {2}, administradora {3}, unidade {4}/{5}/{6}/{7}, consulta {8}: {9}.",
                trajeto, pracas, categoria, administradora, r.Texto("grupo"), r.Texto("empresa"), r.Texto("filial"), r.Texto("unidade"), r.Texto("tipoConsulta"),
                valor.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return Servidor.Elementos("SituacaoEnvio", 1, "CodigoMensagemAdministradora", "0", "MensagemCompleta", mensagem, "PedagioValor", valor);
        }
    }
}
