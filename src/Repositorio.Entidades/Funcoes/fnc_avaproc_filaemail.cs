namespace Repositorio.Entidades.Funcoes
{
    /// <summary>Documento da fila de e-mail: os serviços o preenchem para pedir o PDF do documento.</summary>
    public class fnc_avaproc_filaemail
    {
        public int tipodocumento { get; set; }
        public int tipodocumentoCCe { get; set; }
        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public int? Filial { get; set; }
        public int? Unidade { get; set; }
        public string CnpjCpfCodigoEmissor { get; set; }
        public int? DiferenciadorNumero { get; set; }
        public int? Serie { get; set; }
        public int? NumeroSequencia { get; set; }
        public string ChaveAcesso { get; set; }
        public int EmissaoEletronica { get; set; }
        public int? CodigoUsuario { get; set; }
    }
}
