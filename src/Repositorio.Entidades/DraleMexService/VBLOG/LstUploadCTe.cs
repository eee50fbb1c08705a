/*
 * Three strings: an integration CT-e access key, a CT-e access key and XML content.
 */
namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class LstUploadCTe
    {
        public string chaveacessoCTeIntegracao { get; set; }
        public string chaveacessoCTe { get; set; }
        public string conteudoxml { get; set; }
    }
}
