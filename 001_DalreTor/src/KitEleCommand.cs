using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DalreTor
{
    // Comando que abre a janela do Kit Elétrico
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class KitEleCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                var uiApp = commandData.Application;
                var doc   = uiApp?.ActiveUIDocument?.Document;

                // Sem projeto aberto não há documento para a janela trabalhar.
                if (doc == null)
                {
                    message = "Nenhum documento ativo no Revit.";
                    return Result.Failed;
                }

                var janela = new DalreTor.Views.KitEleWindow(uiApp);
                // Modal: o comando só retorna depois que a janela fecha.
                janela.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message + "\n" + ex.StackTrace;
                return Result.Failed;
            }
        }
    }
}
