using System.Xml;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class grupoDoc
    {
        public XmlDocument xXMLCTe { get; set; }
    }
}
