/*
 * CNPJ and token pair carried as Autentic by the VBLOG request envelopes.
 */
namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class Autentic
    {
        public string xCNPJ { get; set; }
        public string xToken { get; set; }
    }
}
