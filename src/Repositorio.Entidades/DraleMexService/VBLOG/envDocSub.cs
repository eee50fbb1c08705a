/*
 * Serialised through Serializavel under root envDocSub, with versao as an XML attribute and
 * Autentic and Control as child elements.
 */
using Repositorio.Services.Serialize;
using System.Xml.Serialization;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    [XmlRoot("envDocSub")]
    public class envDocSub : Serializavel<envDocSub>
    {
        [XmlAttribute("versao")]
        public string versao { get; set; }
        public Autentic Autentic { get; set; }
        public Control Control { get; set; }
    }
}
