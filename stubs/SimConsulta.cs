// Stand-in for EDIWS SimConsulta.asmx: the SIM query of an NF-e by access key, second route of the XML download.
// Same effect as DrateVioVirtual2.DownloadNFeDistribuicaoDFe: the NF-e XML lands in xmldocumentoeletronico.
using System;

namespace Stubs
{
    public static class SimConsulta
    {
        [Operacao("SimConsulta.asmx", "ConsultaSimNFeCompleta")]
        public static string ConsultaSimNFeCompleta(Requisicao r)
        {
            int grupo = r.Inteiro("grupo"), empresa = r.Inteiro("empresa");
            string mensagem;
            bool sucesso;
            if (Banco.Consultar("SELECT 1 FROM dratevioi_empresa_configuracao WHERE grupo = @p0 AND empresa = @p1 AND coalesce(chaveacessosim, '') <> ''", grupo, empresa).Count == 0)
            {
                sucesso = false;
                mensagem = "Grupo " + grupo + ", empresa " + empresa + " sem chave de acesso do SIM.";
            }
            else
            {
                sucesso = DrateVioVirtual2.ArmazenarXmlNFe(grupo, empresa, r.Inteiro("filial"), r.Texto("chaveAcesso"), out mensagem);
            }
            return Servidor.Elementos("erro", !sucesso, "mensagem", mensagem);
        }
    }
}
