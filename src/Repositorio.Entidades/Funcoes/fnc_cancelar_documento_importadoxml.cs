/*
 * Holds an erro flag, a mensagem and an averbar flag. The grupo, empresa and sequencia averbacao
 * values are nullable and stay null when unset.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_cancelar_documento_importadoxml
    {
        public bool erro { get; set; }
        public string mensagem { get; set; }
        public bool averbar { get; set; }
        public int? grupoaverbacao { get; set; }
        public int? empresaaverbacao { get; set; }
        public long? sequenciaaverbacao { get; set; }
    }
}
