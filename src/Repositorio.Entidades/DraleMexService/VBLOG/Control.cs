/*
 * Holds an integer tpRet and an NSU string; it has no logic.
 */
namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class Control
    {
        public int tpRet { get; set; }
        public string NSU { get; set; }
    }
}
