/*
 * Empty class that declares no properties and carries no data.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_conhecimento_busca_numero
    {
    }
}
