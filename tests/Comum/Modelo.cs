// Test helper shared by every test project: opens a JSON model in the Revit stand-in and runs a
// command on it the way the host does.
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Modelo
{
    /// <summary>Writes the model to a temporary file and opens it as the active document.</summary>
    public static UIApplication Abrir(string json)
    {
        string caminho = Path.Combine(Path.GetTempPath(), "modelo-" + System.Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(caminho, json);
        var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        ui.OpenAndActivateDocument(caminho);
        return ui;
    }

    /// <summary>Runs the command and returns its result; the dialogs it showed are in Dialogos.</summary>
    public static Result Rodar(IExternalCommand comando, UIApplication ui, params long[] selecao)
    {
        TaskDialog.Mostrados.Clear();
        if (selecao.Length > 0) ui.ActiveUIDocument.Selection.SetElementIds(selecao.Select(i => new ElementId(i)).ToList());
        string msg = "";
        return comando.Execute(new ExternalCommandData(ui), ref msg, new ElementSet());
    }

    /// <summary>Text of every dialog shown by the last run, joined.</summary>
    public static string Dialogos => string.Join("\n", TaskDialog.Mostrados.Select(d => d.Titulo + "\n" + d.Texto));

    public static T Elemento<T>(this UIApplication ui, long id) where T : Element =>
        (T)ui.ActiveUIDocument.Document.GetElement(new ElementId(id));

    public static string Texto(this Element e, string parametro) => e.LookupParameter(parametro)?.AsString();
}
