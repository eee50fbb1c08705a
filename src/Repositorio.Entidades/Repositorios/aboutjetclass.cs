namespace Repositorio.Entidades.Repositorios
{
    /// <summary>Configuração geral da instalação (endereço do serviço de impressão DratevioIWS).</summary>
    public class aboutjetclass
    {
        public string urlwsimpressao { get; set; }
    }
}
