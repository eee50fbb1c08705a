/*
 * Same envelope shape as envDocSub under root envDocSubNFe, but its Control element is typed
 * ControlNFe; versao is written as an attribute.
 */
using Repositorio.Services.Serialize;
using System.Xml.Serialization;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    [XmlRoot("envDocSubNFe")]
    public class envDocSubNFe : Serializavel<envDocSubNFe>
    {
        [XmlAttribute("versao")]
        public string versao { get; set; }
        public Autentic Autentic { get; set; }
        public ControlNFe Control { get; set; }
    }
}
