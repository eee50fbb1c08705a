namespace Repositorio.Entidades.Types.PelvivioImportaNotaFiscalSimples
{
    /// <summary>Resultado da verificação do marcador (km) da nota fiscal simples; mensagem vazia quando não há bloqueio.</summary>
    public class RetornoBloqueioKm
    {
        public string mensagem { get; set; }
    }
}
