/*
 * Builds the Revit and plugin services, passes them to the main view model, and shows the main
 * window bound to that view model at startup.
 */
using System.Windows;
using WelvoNix.Services;
using WelvoNix.ViewModels;
using WelvoNix.Views;

namespace WelvoNix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var revitService = new RevitService();
            var pluginService = new PluginService();
            var vm = new MainViewModel(pluginService, revitService);
            var window = new MainWindow { DataContext = vm };
            window.Show();
        }
    }
}
