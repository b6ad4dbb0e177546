/*
 * Enum with two actions, Fechar and Selecionar, which get values 0 and 1 in declaration order.
 */
using System.Windows;
using DalreTor.Services;

namespace DalreTor.Views
{
    public enum AcaoParametros
    {
        Fechar,
        Selecionar
    }
}
