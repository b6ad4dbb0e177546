/*
 * Adds a "DalreTor" ribbon tab with a "Documentação" panel and a push button that runs
 * DalreTor.LegendaTubosCommand from this same assembly. OnStartup creates or reuses the tab and
 * the panel, then adds the button. The tooltip and the optional icon are set only after the button
 * is added. Startup reports Failed only when the tab, the panel or the button cannot be created; a
 * missing or unreadable icon does not cause a failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace DalreTor
{
    public class LegendaTubosApp : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            const string tabName   = "DalreTor";
            const string panelName = "Documentação";

            // Revit throws its ArgumentException when the tab already exists, and startup
            // continues in that case; any other exception aborts startup.
            try { application.CreateRibbonTab(tabName); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { /* aba já existe — segue */ }
            catch (Exception) { return Result.Failed; }

            RibbonPanel panel = ObterOuCriarPainel(application, tabName, panelName);
            if (panel == null) return Result.Failed;

            try
            {
                // The button points at this DLL's own path, and the icon is looked up in the same
                // folder; if GetDirectoryName yields null, the icon path becomes a bare relative
                // "logo.png".
                string asmPath = Assembly.GetExecutingAssembly().Location;
                string dllDir  = Path.GetDirectoryName(asmPath) ?? string.Empty;
                string iconPath = Path.Combine(dllDir, "logo.png");

                PushButtonData btn = new PushButtonData(
                    "LegendaTubos", "Legenda\nde Tubos",
                    asmPath, "DalreTor.LegendaTubosCommand");

                // The pattern match sets the tooltip and icons only when AddItem actually returned
                // a PushButton.
                if (panel.AddItem(btn) is PushButton pb)
                {
                    pb.ToolTip = "Lê os filtros de tubulação aplicados na VISTA ATIVA e gera uma legenda automática (quadrado colorido + nome do filtro).";
                    if (File.Exists(iconPath))
                    {
                        try
                        {
                            pb.LargeImage = CarregarIcone(iconPath, 32);
                            pb.Image      = CarregarIcone(iconPath, 16);
                        }
                        catch { /* ícone opcional */ }
                    }
                }
            }
            catch (Exception)
            {
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

        /// <summary>
        /// An existing panel with the same name on the tab is reused, so the button lands in one
        /// panel. Null is returned only when creating the panel also throws, which OnStartup turns
        /// into Failed.
        /// </summary>
        private RibbonPanel ObterOuCriarPainel(UIControlledApplication app, string tab, string panelName)
        {
            try
            {
                foreach (RibbonPanel existing in app.GetRibbonPanels(tab))
                    if (existing.Name == panelName) return existing;
            }
            catch (Exception) { /* GetRibbonPanels falhou — tenta criar */ }

            try { return app.CreateRibbonPanel(tab, panelName); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Both decode sizes are set, so the image is scaled to a px×px square. OnLoad reads the
        /// whole file during EndInit, so no file handle stays open. Freeze makes the bitmap
        /// read-only.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource CarregarIcone(string caminho, int px)
        {
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource       = new Uri(caminho);
            bi.DecodePixelWidth  = px;
            bi.DecodePixelHeight = px;
            bi.CacheOption     = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
    }
}
