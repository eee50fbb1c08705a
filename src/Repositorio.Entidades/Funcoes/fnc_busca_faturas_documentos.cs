/*
 * Empty class that declares no properties, so its instances carry no data.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_busca_faturas_documentos
    {
    }
}
