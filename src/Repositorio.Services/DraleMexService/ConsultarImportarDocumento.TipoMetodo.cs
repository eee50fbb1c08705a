/*
 * Declares a nested enum on the partial ConsultarImportarDocumento class that names the HTTP verbs
 * POST and GET, with explicit underlying values.
 */
using Repositorio.DAL;
using Repositorio.Entidades;
using Repositorio.Entidades.DraleMexService.VBLOG;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Serialize;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using Env = Repositorio.Entidades.Repositorios.integracaoxmlemitidoterceiro_documento;
using Fil = Repositorio.Entidades.Repositorios.filial;

namespace Repositorio.Services.DraleMexService
{
    public partial class ConsultarImportarDocumento
    {
        public enum enuTipoMetodo
        {
            /// <summary>
            /// POST is 0, so an enuTipoMetodo field or default(enuTipoMetodo) that is never
            /// assigned reads as POST.
            /// </summary>
            POST = 0,
            GET = 1
        }
    }
}
