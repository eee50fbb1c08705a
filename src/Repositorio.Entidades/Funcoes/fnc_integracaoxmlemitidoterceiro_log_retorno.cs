namespace Repositorio.Entidades.Funcoes
{
    /// <summary>Linha de fnc_integracaoxmlemitidoterceiro_log (o nome da função já é o da classe invólucro em Repositorio.DAL.Funcoes).</summary>
    public class fnc_integracaoxmlemitidoterceiro_log_retorno
    {
    }
}
