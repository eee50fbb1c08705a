/*
 * Holds a mensagem, a cnpjcpfcodigoempresafilial string and print numbering values. Every int is
 * nullable except numeroinicial_tela, which reads as 0 when unset.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_busca_dados_imprimir
    {
        public string mensagem { get; set; }
        public int? diferenciadornumeropadrao_unidade_parametro { get; set; }
        public string cnpjcpfcodigoempresafilial { get; set; }
        public int? numeroInicialaserimpresso_tela { get; set; }
        public int? numerofinalaserimpresso_tela { get; set; }
        public int numeroinicial_tela { get; set; }
        public int? numerocontroleformulario_tela { get; set; }
    }
}
