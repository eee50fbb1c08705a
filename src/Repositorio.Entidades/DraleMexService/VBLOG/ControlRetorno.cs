/*
 * Return code and description carried as Control by the VBLOG ret envelopes.
 */
namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class ControlRetorno
    {
        public string Cod { get; set; }
        public string xDesc { get; set; }
    }
}
