/*
 * Result shape with three nullable decimals: kmpercorrido, mediaconsumo and
 * percentualmediafabrica.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_calcula_notaFiscalsimplesinterna
    {
        public decimal? kmpercorrido { get; set; }
        public decimal? mediaconsumo { get; set; }
        public decimal? percentualmediafabrica { get; set; }
    }
}
