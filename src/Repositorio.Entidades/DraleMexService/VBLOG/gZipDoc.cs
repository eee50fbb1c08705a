/*
 * XmlElement writes each grupoDoc item as a repeated grupoDoc element, without a wrapper.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class gZipDoc
    {
        [XmlElement("grupoDoc")]
        public List<grupoDoc> grupoDoc { get; set; }
    }
}
