namespace Repositorio.Services.Maintenance.Enums
{
    /// <summary>Tipo do registro de log. Os valores coincidem com enuLogDocumentoAutomatico (Erro 2, Advertência 3).</summary>
    public enum enuTipoLog
    {
        Info = 1,
        Error = 2,
        Erro = 2,
        Warning = 3,
        Alerta = 3,
        Debug = 4,
        Fatal = 5
    }

    /// <summary>Tipo do registro do log do documento automático.</summary>
    public enum enuLogDocumentoAutomatico
    {
        Sucesso = 1,
        Erro = 2,
        Advertencia = 3
    }

    /// <summary>Código de cada serviço em gerenciamentoservico / gerenciamentoservico_parametro.</summary>
    public enum enuCodigoServico
    {
        CleanService = 1,
        PelvivioProcessarNumeracao = 2,
        Pelvivio_XMLDISTRIBUICAOService = 3,
        IDEEService = 4,
        Pelvivio_E = 5,
        Pelvivio_Doc = 6,
        PelvivioImportaNotaFiscalSImples = 7,
        PelvivioRastreamento = 8
    }

    /// <summary>Rotina de emissão automática registrada no log do documento automático.</summary>
    public enum enuRotinaEmissaoAutomatica
    {
        TrocarNumeroDefinitivo = 1,
        LoteDocumentoEletronico = 2,
        Documento_eletronico = 3,
        ErroJobWS = 4,
        GerarManifesto = 5
    }

    /// <summary>Tipos de documento, com o número gravado em tipodocumento.</summary>
    public enum enumTipoDocumento
    {
        CTe = 6,
        NFSe = 10,
        MDFe = 142,
        Coleta = 29,
        Recibo = 34
    }

    /// <summary>Operação de xmldocumentoeletronico.operacao.</summary>
    public enum enuIDEEProcessar
    {
        IncluirDocumentoEletronico = 1
    }
}
