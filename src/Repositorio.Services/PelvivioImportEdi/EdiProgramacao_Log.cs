namespace Repositorio.Services.PelvivioImportEdi
{
    /// <summary>Uma linha do log da importação de uma agenda (gravada em ediprogramacao_log).</summary>
    public class EdiProgramacao_Log
    {
        public long sequencia { get; set; }
        public string mensagem { get; set; }

        public EdiProgramacao_Log(long pSequencia, string pMensagem)
        {
            sequencia = pSequencia;
            mensagem = pMensagem;
        }
    }
}
