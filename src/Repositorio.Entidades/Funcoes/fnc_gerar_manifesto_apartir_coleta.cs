/*
 * Holds an erro flag and six string message fields: mensagem, exceptioncontext, and advertencia
 * and erro texts, each of which also has an afretamento variant. The buscarpedagioadministradora
 * flag, categoriaveiculoadministradora, and grupo through numero are all non-nullable, so unset
 * values read as false or 0.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_gerar_manifesto_apartir_coleta
    {
        public bool erro { get; set; }
        public string mensagem { get; set; }
        public string exceptioncontext { get; set; }
        public string mensagemadvertencia { get; set; }
        public string mensagemerro { get; set; }
        public string mensagemadvertenciaafretamento { get; set; }
        public string mensagemerroafretamento { get; set; }
        public bool buscarpedagioadministradora { get; set; }
        public int categoriaveiculoadministradora { get; set; }
        public int grupo { get; set; }
        public int empresa { get; set; }
        public int filial { get; set; }
        public int unidade { get; set; }
        public int diferenciadornumero { get; set; }
        public int serie { get; set; }
        public int numero { get; set; }
    }
}
