/*
 * Wraps one catalogue plugin for a row in the list. It exposes the catalogue fields, works out
 * from the installed version whether the row offers install, update or uninstall, and runs that
 * action through the plugin service. One command drives all three actions; it refuses while Revit
 * is running and is disabled while an action is in progress. During an action the status is forced
 * to Processing, and progress reported by the service updates the button text. Afterwards the real
 * status is read back and the owner's notification callback is invoked.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using WelvoNix.Models;
using WelvoNix.Services;

namespace WelvoNix.ViewModels
{
    public class PluginItemViewModel : BaseViewModel
    {
        private readonly RevitPlugin _plugin;
        private readonly IPluginService _pluginService;
        private readonly IRevitService _revitService;
        private readonly Action<string, string> _showNotification;

        private PluginStatus _status;
        private string _versaoInstalada;
        private double _progress;
        private bool _isProcessing;
        private string _statusText = string.Empty;

        public PluginItemViewModel(RevitPlugin plugin, IPluginService pluginService, IRevitService revitService, Action<string, string> showNotification)
        {
            _plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
            _pluginService = pluginService ?? throw new ArgumentNullException(nameof(pluginService));
            _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));
            _showNotification = showNotification ?? throw new ArgumentNullException(nameof(showNotification));

            // CanExecute reads IsProcessing. The Status setter calls InvalidateRequerySuggested so
            // buttons query it again when processing starts or ends.
            ActionCommand = new RelayCommand(async () => await ExecuteActionAsync(), () => !IsProcessing);

            // Sets the initial badge and text from whatever version is installed now.
            RefreshStatus();
        }

        // Propriedades do catálogo (readonly)
        public string Id => _plugin.Id;
        public string Nome => _plugin.Nome;
        public string Descricao => _plugin.Descricao;
        public string Versao => _plugin.Versao;
        public string UrlDownload => _plugin.UrlDownload;
        public string LogoPathData => _plugin.LogoPathData;

        /// <summary>
        /// Builds a new bitmap on every read from a relative or absolute URI. A bad path or a load
        /// error yields null instead of an exception.
        /// </summary>
        public ImageSource? LogoImageSource
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_plugin.LogoImage))
                    return null;
                try
                {
                    return new System.Windows.Media.Imaging.BitmapImage(new Uri(_plugin.LogoImage, UriKind.RelativeOrAbsolute));
                }
                catch { return null; }
            }
        }

        public bool HasLogoImage => LogoImageSource != null;

        // Propriedades de estado de instalação
        public PluginStatus Status
        {
            get => _status;
            set
            {
                if (SetProperty(ref _status, value))
                {
                    UpdateStatusText();
                    // Forçar atualização de comandos e UI
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string VersaoInstalada
        {
            get => _versaoInstalada;
            set => SetProperty(ref _versaoInstalada, value);
        }

        public double Progress
        {
            get => _progress;
            set
            {
                if (SetProperty(ref _progress, value))
                {
                    UpdateStatusText();
                }
            }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set 
            { 
                // _isProcessing is already stored before RefreshStatus runs in the false branch,
                // which matters because RefreshStatus returns early while processing.
                if (SetProperty(ref _isProcessing, value))
                {
                    if (value)
                    {
                        Status = PluginStatus.Processing;
                    }
                    else
                    {
                        // Voltar ao status real da instalação
                        RefreshStatus();
                    }
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public ICommand ActionCommand { get; }

        public void RefreshStatus()
        {
            // Leaves the Processing state alone until the action finishes. For example, installed
            // "1.2.0" against catalogue "1.3.0" gives UpdateAvailable, and "2.0" gives Installed.
            // An equal version, or one that fails to parse on either side, also gives Installed.
            if (IsProcessing) return;

            var installed = _pluginService.GetInstalledVersion(Id);
            VersaoInstalada = installed;

            if (installed == null)
            {
                Status = PluginStatus.NotInstalled;
            }
            else
            {
                if (Version.TryParse(installed, out var vInstalled) &&
                    Version.TryParse(Versao, out var vCatalog))
                {
                    if (vInstalled < vCatalog)
                        Status = PluginStatus.UpdateAvailable;
                    else
                        Status = PluginStatus.Installed;
                }
                else
                {
                    Status = PluginStatus.Installed;
                }
            }

            UpdateStatusText();
        }

        private void UpdateStatusText()
        {
            // Processing shows a percentage only strictly between 0 and 100: Progress 42.6 reads
            // "Instalando (43%)", while 0 or 100 reads "Aguarde...".
            StatusText = Status switch
            {
                PluginStatus.NotInstalled => "Instalar",
                PluginStatus.Installed => "Desinstalar",
                PluginStatus.UpdateAvailable => "Atualizar",
                PluginStatus.Processing => Progress > 0 && Progress < 100 ? $"Instalando ({Progress:F0}%)" : "Aguarde...",
                _ => "Instalar"
            };
        }

        private async Task ExecuteActionAsync()
        {
            // Verificar se o Revit está aberto
            if (_revitService.IsRevitRunning())
            {
                // Returns before touching any state, so the row keeps its current status.
                _showNotification("Bloqueio de Segurança", "O Autodesk Revit está aberto. Por favor, feche o Revit antes de instalar, atualizar ou desinstalar plugins.");
                return;
            }

            IsProcessing = true;
            // Resets progress left from an earlier run so the text starts at "Aguarde..." instead
            // of an old percentage.
            Progress = 0;

            try
            {
                Version.TryParse(VersaoInstalada, out var vInstalada);
                Version.TryParse(Versao, out var vCatalogo);

                // The branches follow the same version comparison as RefreshStatus. No installed
                // version means install, a parsed older version means update, and everything else
                // means uninstall, including versions that fail to parse.
                if (VersaoInstalada == null)
                {
                    // Nova instalação
                    await _pluginService.InstallPluginAsync(_plugin, (p) => Progress = p);
                    // Processing is cleared before notifying so this row's own status is re-read
                    // by the refresh inside the notification callback instead of being skipped.
                    IsProcessing = false;
                    _showNotification("Sucesso", $"O plugin '{Nome}' foi instalado com sucesso!");
                }
                else if (vInstalada != null && vCatalogo != null && vInstalada < vCatalogo)
                {
                    // Atualizar para versão mais recente
                    await _pluginService.InstallPluginAsync(_plugin, (p) => Progress = p);
                    IsProcessing = false;
                    _showNotification("Sucesso", $"O plugin '{Nome}' foi atualizado para a versão {Versao}!");
                }
                else
                {
                    // Já está instalado - Desinstalar
                    StatusText = "Desinstalando...";
                    // The fixed text set just above stays until processing ends, since the
                    // uninstall reports no progress.
                    await _pluginService.UninstallPluginAsync(Id);
                    IsProcessing = false;
                    _showNotification("Sucesso", $"O plugin '{Nome}' foi removido com sucesso.");
                }
            }
            catch (Exception ex)
            {
                IsProcessing = false;
                // Any failure from the service ends processing, which re-reads the installed
                // version, and reports the exception message.
                _showNotification("Erro", $"Ocorreu um erro ao processar a ação para o plugin '{Nome}': {ex.Message}");
            }
            finally
            {
                // Clearing again has no effect when a branch already did so, since the setter acts
                // only when SetProperty reports a change.
                IsProcessing = false;
            }
        }
    }
}
