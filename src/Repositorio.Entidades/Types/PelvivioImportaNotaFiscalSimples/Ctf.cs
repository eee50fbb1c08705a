using Repositorio.Entidades.Repositorios;

namespace Repositorio.Entidades.Types.PelvivioImportaNotaFiscalSimples
{
    /// <summary>Nota fiscal simples de abastecimento externo (CTF), tipodocumento 30.</summary>
    public class Ctf : notafiscalsimples
    {
    }

    public class Ctf_Item : notafiscalsimples_item
    {
    }

    /// <summary>Nota fiscal simples de abastecimento interno, tipodocumento 31.</summary>
    public class AbastecimentoInterno : notafiscalsimples
    {
    }

    public class AbastecimentoInterno_Item : notafiscalsimples_item
    {
    }
}
