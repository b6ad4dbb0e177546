using System;
using System.IO;
using Autodesk.Revit.UI;
using DalreTor.Services;

namespace DalreTor
{
    /// <summary>
    /// Início do trabalhador do turbo: o capitão abre cada Revit a mais com
    /// RALNETIX_PRANCHAS_TURBO = pasta do job (Turbo.AbrirRevits). Sem essa variável não faz nada.
    /// </summary>
    public class PranchasTurboApp : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            string pasta = Environment.GetEnvironmentVariable("RALNETIX_PRANCHAS_TURBO");
            // O Application do Revit chega com o primeiro Idling (Rodar não usa o parâmetro).
            if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta))
                TurboTrabalhador.Rodar(application, null, pasta);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }
}
