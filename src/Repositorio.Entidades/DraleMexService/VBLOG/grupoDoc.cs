using System.Xml;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class grupoDoc
    {
        public XmlDocument xXMLCTe { get; set; }
        /// <summary>NSU do documento no retorno do download (vazio no envio).</summary>
        public string NSU { get; set; }
    }
}
