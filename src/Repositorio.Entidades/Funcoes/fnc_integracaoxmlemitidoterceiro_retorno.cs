namespace Repositorio.Entidades.Funcoes
{
    /// <summary>Linha de fnc_integracaoxmlemitidoterceiro (o nome da função já é o da classe invólucro em Repositorio.DAL.Funcoes).</summary>
    public class fnc_integracaoxmlemitidoterceiro_retorno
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
