namespace Repositorio.Entidades.Types.PelvivioImportaNotaFiscalSimples
{
    /// <summary>Resultado da verificação do bloqueio da contabilidade no período da pré-nota fiscal simples.</summary>
    public class ValidacaoContabilidadePeriodoAuxiliar
    {
        /// <summary>"S" quando o período está bloqueado para o usuário.</summary>
        public string UsuarioPossuiAcessoEspecialDocumentoParaAlterarIgnorandoBloqueioContabilidade { get; set; }
        public string mensagem { get; set; }
    }
}
