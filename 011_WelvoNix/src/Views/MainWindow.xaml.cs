/*
 * Code-behind for the main window. It loads its XAML and handles the custom title-bar buttons for
 * close, minimise and maximise; its data comes from the DataContext set at startup.
 */
using System.Windows;
using System.Windows.Threading;
using WelvoNix.Models;
using WelvoNix.Services;
using WelvoNix.ViewModels;

namespace WelvoNix.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void FecharWindow_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MinimizarWindow_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between maximised and normal, so one button serves as both maximise and restore.
        /// </summary>
        private void MaximizarWindow_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;
            else
                WindowState = WindowState.Maximized;
        }
    }
}
