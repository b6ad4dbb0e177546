/*
 * Defines the plugin operations: load the catalog, read the installed version of a plugin by id,
 * install a plugin with optional progress reports, and uninstall by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelvoNix.Models;

namespace WelvoNix.Services
{
    public interface IPluginService
    {
        Task<List<RevitPlugin>> GetCatalogAsync();
        string? GetInstalledVersion(string pluginId);
        Task InstallPluginAsync(RevitPlugin plugin, Action<double>? progressCallback = null);
        Task UninstallPluginAsync(string pluginId);
    }
}
