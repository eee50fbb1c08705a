/*
 * Pairs an integer tpRet with a chaveNFe string; it has no logic.
 */
namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class ControlNFe
    {
        public int tpRet { get; set; }
        public string chaveNFe { get; set; }
    }
}
