using Repositorio.Services.Serialize;
using System.Xml.Serialization;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    /// <summary>Retorno do download de CT-e de subcontratação por NSU e do envio (recepDocSub) dos CT-e de subcontratação.</summary>
    [XmlRoot("retDocSub")]
    public class retDocSub : Serializavel<retDocSub>
    {
        public ControlRetorno Control { get; set; }
        public gZipDoc gZip { get; set; }
    }
}
