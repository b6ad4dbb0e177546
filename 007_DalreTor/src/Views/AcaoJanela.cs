/*
 * Declares the AcaoJanela enum with three values: Nenhuma, SelecionarCaixa and SelecionarPontos.
 */
using DalreTor.Services;
namespace DalreTor.Views
{
    public enum AcaoJanela { Nenhuma, SelecionarCaixa, SelecionarPontos }
}
