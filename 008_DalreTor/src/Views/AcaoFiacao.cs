/*
 * Four numbered actions. Nenhuma, zero, is the enum's default value.
 */
namespace DalreTor.Views {
    public enum AcaoFiacao { Nenhuma = 0, Planta = 1, Selecionados = 2, Diagnostico = 3 }
}
