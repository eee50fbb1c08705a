namespace Repositorio.Entidades.Funcoes
{
    public class fnc_busca_bancos_dasfaturas_dosdocumentos_na_impressao
    {
    }
}
