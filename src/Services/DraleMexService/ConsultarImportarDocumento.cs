using DrateVio.Virtual.OpenAccess;
using Repositorio.DAL;
using Repositorio.DAL.DraleMex;
using Repositorio.Entidades;
using Repositorio.Entidades.DraleMexService.VBLOG;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Serialize;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using Ent = Repositorio.Entidades.DraleMexService.VBLOG.IntegracaoXMLEmitidoTerceiro;
using Env = Repositorio.Entidades.Repositorios.integracaoxmlemitidoterceiro_documento;
using Fil = Repositorio.Entidades.Repositorios.filial;
using Fin = Repositorio.Entidades.Repositorios.TB_GER_CONTROLE_FINANCEIRO;

namespace Repositorio.Services.DraleMexService
{
    public partial class ConsultarImportarDocumento
    {
        public enum enuTipoMetodo
        {
            POST = 0,
            GET = 1
        }
    }
}
