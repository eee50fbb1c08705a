/*
 * Empty class with no members, so its instances carry no data.
 */
namespace Repositorio.Entidades.Funcoes
{
    public class fnc_averbacaoseguro_incluir
    {
    }
}
