/*
 * Adds a ribbon tab, panel and button to Revit at startup, and defines the command that the button
 * runs. OnStartup reuses the tab and panel when they already exist. It binds the button to this
 * assembly's path and to the command's full type name, so Revit loads KitHidCommand by that name
 * when the button is clicked. An icon file next to the assembly is optional. The command opens a
 * modal window only when a document is active.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DalreTor
{
    public class KitHidApp : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            // Revit throws its ArgumentException when the tab already exists, so that case is
            // ignored and the tab is reused; any other error aborts startup.
            try { application.CreateRibbonTab("DalreTor"); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            catch (Exception) { return Result.Failed; }

            // This is null only when creating the panel fails.
            var panel = ObterOuCriarPainel(application, "DalreTor", "Hidrossanitário");
            if (panel == null) return Result.Failed;

            try
            {
                var dll = Assembly.GetExecutingAssembly().Location;
                var icone = Path.Combine(Path.GetDirectoryName(dll) ?? "", "logo.png");

                // The last argument must match the command's namespace and class name exactly, or
                // the button cannot find its command.
                var botaoData = new PushButtonData(
                    "KitHid",
                    "Kit Fábrica\nHidro",
                    dll,
                    "DalreTor.KitHidCommand");

                if (panel.AddItem(botaoData) is PushButton botao)
                {
                    botao.ToolTip = "Gera, gerencia e documenta kits de fábrica para instalações hidrossanitárias.";
                    if (File.Exists(icone))
                    {
                        try
                        {
                            // The same file is decoded at 32 px for the large image and at 16 px
                            // for the small one; a failure only leaves the button without an icon.
                            botao.LargeImage = CarregarIcone(icone, 32);
                            botao.Image      = CarregarIcone(icone, 16);
                        }
                        catch (Exception) { /* ícone opcional */ }
                    }
                }
            }
            catch (Exception) { return Result.Failed; }

            return Result.Succeeded;
        }

        private static RibbonPanel ObterOuCriarPainel(
            UIControlledApplication app, string tab, string nome)
        {
            try
            {
                foreach (var painel in app.GetRibbonPanels(tab))
                    if (painel.Name == nome) return painel;
            }
            catch (Exception) { }

            try { return app.CreateRibbonPanel(tab, nome); }
            catch (Exception) { return null; }
        }

        private static BitmapSource CarregarIcone(string caminho, int px)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource          = new Uri(caminho);
            // Setting both width and height forces a square decode, so a non-square image is
            // stretched.
            bi.DecodePixelWidth   = px;
            bi.DecodePixelHeight  = px;
            // OnLoad reads the whole file during EndInit, so the file is not held open; Freeze
            // makes the bitmap read-only.
            bi.CacheOption        = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }

        public Result OnShutdown(UIControlledApplication application)
            => Result.Succeeded;
    }

    // ─────────────────────────────────────────────────────────────
    // Comando que abre a janela principal
    // ─────────────────────────────────────────────────────────────
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class KitHidCommand : IExternalCommand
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

                if (doc == null)
                {
                    message = "Nenhum documento ativo no Revit.";
                    return Result.Failed;
                }

                var janela = new DalreTor.Views.KitHidWindow(uiApp);
                // ShowDialog blocks until the window closes, and the command then reports success
                // whatever happened in the window.
                janela.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows this text to the user when the command returns Failed.
                message = ex.Message + "\n" + ex.StackTrace;
                return Result.Failed;
            }
        }
    }
}
