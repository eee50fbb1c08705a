/*
 * Read through Serializavel from root retDocSubNFe. xXMLNFe holds a whole XmlDocument, and Control
 * carries the return code and description.
 */
using Repositorio.Services.Serialize;
using System.Xml;
using System.Xml.Serialization;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    /// <summary>Retorno do download da NF-e (envDocSubNFe).</summary>
    [XmlRoot("retDocSubNFe")]
    public class retDocSubNFe : Serializavel<retDocSubNFe>
    {
        public ControlRetorno Control { get; set; }
        public XmlDocument xXMLNFe { get; set; }
    }
}
