namespace Repositorio.Entidades.Funcoes
{
    public class fnc_cte_documentoeletronicolote_insert
    {
    }
}
