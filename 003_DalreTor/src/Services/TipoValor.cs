/*
 * Enum with three value kinds; members get values 0, 1 and 2 in declaration order.
 */
namespace DalreTor.Services
{
    public enum TipoValor
    {
        Texto,
        Numero,
        SimNao
    }
}
