/*
 * Envelope with XML root recepDocSub and a versao attribute, pairing Autentic credentials with a
 * ControlUpLoadCTe element that is still named Control.
 */
using Repositorio.Services.Serialize;
using System.Xml.Serialization;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    [XmlRoot("recepDocSub")]
    public class recepDocSub : Serializavel<recepDocSub>
    {
        [XmlAttribute("versao")]
        public string versao { get; set; }
        public Autentic Autentic { get; set; }
        public ControlUpLoadCTe Control { get; set; }
    }
}
