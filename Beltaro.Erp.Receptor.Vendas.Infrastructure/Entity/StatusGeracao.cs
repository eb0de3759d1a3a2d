/*
 * Enumeration with a single named value, CREATED, fixed at 1.
 */
namespace Beltaro.Erp.Receptor.Vendas.Entity
{
    public enum StatusGeracao
    {
        CREATED = 1
    }
}
