/*
 * XmlElement makes each grupoDocCanc a repeated grupoDoc element, with no wrapper element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class gZipCanc
    {
        [XmlElement("grupoDoc")]
        public List<grupoDocCanc> grupoDoc { get; set; }
    }
}
