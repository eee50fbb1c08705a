// Stand-in for the DratevioIWS storage service (GET Arquivo.svc/SincronizarArmazenamento/{id}): the real server copies the
// file to the storage; this stand-in marks that armazenamentosincronizacao row synchronised (situacao 2) and answers JSON.
// An id that is not in the table answers HTTP 404.
using System;

namespace Stubs
{
    public static class DratevioIWS
    {
        [Operacao("Arquivo.svc", "SincronizarArmazenamento")]
        public static RespostaHttp SincronizarArmazenamento(Requisicao r)
        {
            long id = long.Parse(r.Caminho[Array.FindIndex(r.Caminho, c => c == "SincronizarArmazenamento") + 1]);
            int linhas = Banco.Executar("UPDATE armazenamentosincronizacao SET situacao = 2 WHERE id = @p0", id);
            if (linhas == 0)
            {
                return RespostaHttp.DeTexto("{\"id\":" + id + ",\"sincronizado\":false,\"mensagem\":\"Arquivo não encontrado.\"}", "application/json; charset=utf-8", 404);
            }
            return RespostaHttp.DeTexto("{\"id\":" + id + ",\"sincronizado\":true}", "application/json; charset=utf-8");
        }
    }
}
