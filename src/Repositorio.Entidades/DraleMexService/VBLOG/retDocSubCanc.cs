/*
 * Return envelope rooted at retDocSubCanc: a ControlRetorno plus a gZip holding repeated grupoDoc
 * cancellation groups.
 */
using Repositorio.Services.Serialize;
using System.Xml.Serialization;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    [XmlRoot("retDocSubCanc")]
    public class retDocSubCanc : Serializavel<retDocSubCanc>
    {
        public ControlRetorno Control { get; set; }
        public gZipCanc gZip { get; set; }
    }
}
