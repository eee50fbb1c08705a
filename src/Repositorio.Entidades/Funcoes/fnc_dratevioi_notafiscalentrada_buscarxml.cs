/*
 * Holds an erro flag, mensagem and exceptioncontext text, nullable grupo, empresa, serie and
 * numero, a cnpjcpfcodigo string and a nullable dtemissao; System is imported for DateTime.
 */
using System;

namespace Repositorio.Entidades.Funcoes
{
    public class fnc_dratevioi_notafiscalentrada_buscarxml
    {
        public bool erro { get; set; }
        public string mensagem { get; set; }
        public string exceptioncontext { get; set; }
        public int? grupo { get; set; }
        public int? empresa { get; set; }
        public int? serie { get; set; }
        public int? numero { get; set; }
        public string cnpjcpfcodigo { get; set; }
        public DateTime? dtemissao { get; set; }
    }
}
