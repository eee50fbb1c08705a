/*
 * Holds an erro flag and a mensagem. The grupo, empresa, filial, unidade, diferenciadornumero,
 * serie and numero values are nullable, so null rather than 0 marks a missing part.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_conhecimento_importarxml_gerarcte
    {
        public bool erro { get; set; }
        public string mensagem { get; set; }
        public int? grupo { get; set; }
        public int? empresa { get; set; }
        public int? filial { get; set; }
        public int? unidade { get; set; }
        public int? diferenciadornumero { get; set; }
        public int? serie { get; set; }
        public int? numero { get; set; }
    }
}
