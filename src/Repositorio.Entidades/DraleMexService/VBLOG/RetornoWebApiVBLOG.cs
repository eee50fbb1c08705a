/*
 * Result of a VBLOG web call: an erro flag plus the xmlRetorno text.
 */
namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class RetornoWebApiVBLOG
    {
        public bool erro { get; set; }
        public string xmlRetorno { get; set; }
    }
}
