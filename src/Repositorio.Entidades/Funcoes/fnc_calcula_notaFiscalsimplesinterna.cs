namespace Repositorio.Entidades.Funcoes
{
    public class fnc_calcula_notaFiscalsimplesinterna
    {
    }
}
