/*
 * Adds the wiring command to the Revit ribbon at startup. It makes sure the tab exists, reuses or
 * creates the panel under it, and adds one push button that points by class name to the command in
 * this same assembly. An icon is set only when a logo.png sits beside the assembly. Failing to get
 * the panel or to add the button makes startup return Failed.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;

namespace DalreTor;

public class FiacaoApp : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        const string tabName = "DalreTor";
        const string panelName = "Documentação";

        // Revit throws its ArgumentException when the tab name is already taken, so that case is
        // treated as success; any other error aborts startup.
        try { application.CreateRibbonTab(tabName); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { /* já existe */ }
        catch (Exception) { return Result.Failed; }

        // A null here means the panel could neither be found nor created.
        var panel = ObterOuCriarPainel(application, tabName, panelName);
        if (panel is null) return Result.Failed;

        try
        {
            // The assembly location serves twice: as the folder for the logo and as the assembly
            // the button loads its command from.
            string dllPath = Assembly.GetExecutingAssembly().Location;
            string folder = Path.GetDirectoryName(dllPath) ?? string.Empty;
            string logo = Path.Combine(folder, "logo.png");

            // The last argument must stay equal to the command's full class name; renaming or
            // moving FiacaoCommand without changing it breaks the button.
            var data = new PushButtonData(
                "FiacaoAutomatica",
                "Fiação\nAutomática",
                dllPath,
                "DalreTor.FiacaoCommand");

            if (panel.AddItem(data) is PushButton btn)
            {
                btn.ToolTip = "Calcula os fios de cada eletroduto pelos circuitos elétricos e põe a anotação de fiação na planta.";
                if (File.Exists(logo))
                {
                    // A broken or unreadable image leaves the button without an icon instead of
                    // failing startup.
                    try
                    {
                        btn.LargeImage = CarregarIcone(logo, 32);
                        btn.Image = CarregarIcone(logo, 16);
                    }
                    catch { /* sem ícone */ }
                }
            }
        }
        catch (Exception) { return Result.Failed; }

        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

    /// <summary>
    /// Returns the first panel on the tab whose name matches. An error while listing panels is
    /// ignored and creation is tried. Null comes back only if creation throws.
    /// </summary>
    private RibbonPanel? ObterOuCriarPainel(UIControlledApplication app, string tab, string panelName)
    {
        try
        {
            foreach (var p in app.GetRibbonPanels(tab))
                if (p.Name == panelName) return p;
        }
        catch (Exception) { }

        try { return app.CreateRibbonPanel(tab, panelName); }
        catch (Exception) { return null; }
    }

    private static System.Windows.Media.Imaging.BitmapSource CarregarIcone(string caminho, int px)
    {
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri(caminho, UriKind.Absolute);
        bmp.DecodePixelWidth = px;
        bmp.DecodePixelHeight = px;
        // OnLoad reads the whole file during EndInit, so the png is not held open afterwards.
        // Freeze makes the bitmap immutable before the ribbon gets it.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}
