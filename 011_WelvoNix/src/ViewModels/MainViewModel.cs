/*
 * Holds the state of the plugin catalogue window. It loads the catalogue from the plugin service
 * into a filtered collection of item view models, checks the Revit service every three seconds to
 * show whether Revit is open, and shows notifications. Each item gets ShowNotification as a
 * callback, so when an install or uninstall in one item finishes, every item's status is refreshed
 * and the filter runs again. Changes to the search text and to the category both re-run the same
 * filter over the default view of Plugins.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using WelvoNix.Models;
using WelvoNix.Services;

namespace WelvoNix.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        private readonly IPluginService _pluginService;
        private readonly IRevitService _revitService;
        private readonly DispatcherTimer _revitCheckTimer;

        private string _searchQuery = string.Empty;
        private string _selectedFilter = "Todos";
        private bool _isRevitRunning;
        private string _revitStatusText = "Buscando status...";
        /// <summary>
        /// Starts with the same colour used for a closed Revit, until the first check replaces it.
        /// </summary>
        private string _revitStatusColor = "#10B981";
        private bool _isLoading;
        private string _notificationTitle = string.Empty;
        private string _notificationMessage = string.Empty;
        private bool _isNotificationOpen;
        private bool _statusRevitLido;

        public MainViewModel(IPluginService pluginService, IRevitService revitService)
        {
            _pluginService = pluginService ?? throw new ArgumentNullException(nameof(pluginService));
            _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));

            Plugins = new ObservableCollection<PluginItemViewModel>();
            // The default view wraps Plugins, so the filter applies to whatever LoadCatalogAsync
            // adds. Search and category changes call Refresh to evaluate it again.
            PluginsView = CollectionViewSource.GetDefaultView(Plugins);
            PluginsView.Filter = FilterPlugins;

            RefreshCommand = new RelayCommand(async () => await LoadCatalogAsync());
            CheckRevitCommand = new RelayCommand(CheckRevitStatus);
            CloseNotificationCommand = new RelayCommand(() => IsNotificationOpen = false);

            // Timer para verificar se o Revit está aberto
            _revitCheckTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            // DispatcherTimer raises Tick on the UI thread, so the status properties are set
            // there.
            _revitCheckTimer.Tick += (s, e) => CheckRevitStatus();
            _revitCheckTimer.Start();

            // Carregar dados em lote separado
            _ = Task.Run(async () => await LoadCatalogAsync());
            // Runs a first check right away so the status text does not wait three seconds for the
            // first tick.
            CheckRevitStatus();
        }

        public ObservableCollection<PluginItemViewModel> Plugins { get; }
        public ICollectionView PluginsView { get; }

        public static string VersaoApp { get; } = ObterVersaoApp();

        private static string ObterVersaoApp()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "?";
        }

        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                if (SetProperty(ref _searchQuery, value))
                    PluginsView.Refresh();
            }
        }

        public string SelectedFilter
        {
            get => _selectedFilter;
            set
            {
                if (SetProperty(ref _selectedFilter, value))
                    PluginsView.Refresh();
            }
        }

        public bool IsRevitRunning
        {
            get => _isRevitRunning;
            set
            {
                // _statusRevitLido forces the first result to be written even when SetProperty
                // reports no change. If Revit is closed at startup, the field stays at its default
                // false, yet the placeholder "Buscando status..." must still be replaced. After
                // that, text and colour change only when the running state flips.
                if (SetProperty(ref _isRevitRunning, value) || !_statusRevitLido)
                {
                    _statusRevitLido = true;
                    RevitStatusText = value ? "Autodesk Revit está aberto (Bloqueado)" : "Autodesk Revit está fechado (Pronto)";
                    RevitStatusColor = value ? "#EF4444" : "#10B981";
                }
            }
        }

        public string RevitStatusText
        {
            get => _revitStatusText;
            private set => SetProperty(ref _revitStatusText, value);
        }

        public string RevitStatusColor
        {
            get => _revitStatusColor;
            private set => SetProperty(ref _revitStatusColor, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string NotificationTitle
        {
            get => _notificationTitle;
            set => SetProperty(ref _notificationTitle, value);
        }

        public string NotificationMessage
        {
            get => _notificationMessage;
            set => SetProperty(ref _notificationMessage, value);
        }

        public bool IsNotificationOpen
        {
            get => _isNotificationOpen;
            set => SetProperty(ref _isNotificationOpen, value);
        }

        public ICommand RefreshCommand { get; }
        public ICommand CheckRevitCommand { get; }
        public ICommand CloseNotificationCommand { get; }

        public void CheckRevitStatus()
        {
            IsRevitRunning = _revitService.IsRevitRunning();
        }

        public async Task LoadCatalogAsync()
        {
            IsLoading = true;
            try
            {
                // May run off the UI thread when started from the constructor's Task.Run. The
                // collection itself is changed only inside the dispatcher call below.
                var catalog = await _pluginService.GetCatalogAsync();
                
                // Sincronizar na UI thread
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Clearing first makes a refresh replace the list instead of appending
                    // duplicates. If there is no current Application, the list is left as it was.
                    Plugins.Clear();
                    foreach (var plugin in catalog)
                    {
                        var itemVm = new PluginItemViewModel(plugin, _pluginService, _revitService, ShowNotification);
                        Plugins.Add(itemVm);
                    }
                });
            }
            catch (Exception ex)
            {
                // A failure shows the exception message in the notification banner, and IsLoading
                // is still reset in finally.
                ShowNotification("Erro", $"Falha ao carregar catálogo: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// An item passes when the search text, if any, appears in its name or description ignoring
        /// case, and its status fits the category. For example, query "TAB" matches a plugin named
        /// "Tabelas"; under "Instalados" it shows only if it is installed or has an update.
        /// </summary>
        private bool FilterPlugins(object item)
        {
            if (item is not PluginItemViewModel plugin)
                return false;

            // Filtro de texto
            if (!string.IsNullOrWhiteSpace(SearchQuery) &&
                !plugin.Nome.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) &&
                !plugin.Descricao.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Filtro de categoria
            return SelectedFilter switch
            {
                "Instalados" => plugin.Status == PluginStatus.Installed || plugin.Status == PluginStatus.UpdateAvailable,
                "Atualizações" => plugin.Status == PluginStatus.UpdateAvailable,
                _ => true // "Todos"
            };
        }

        /// <summary>
        /// Marshals to the UI thread so item view models can call it from any thread. It also
        /// re-reads every item's installed status and refreshes the view, because the category
        /// filter depends on Status. Items still processing keep their status, since RefreshStatus
        /// returns early for them.
        /// </summary>
        public void ShowNotification(string titulo, string mensagem)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                NotificationTitle = titulo;
                NotificationMessage = mensagem;
                IsNotificationOpen = true;

                // Recarregar status dos plugins para garantir que badges estejam corretas
                foreach (var p in Plugins)
                {
                    p.RefreshStatus();
                }
                PluginsView.Refresh();
            });
        }
    }
}
