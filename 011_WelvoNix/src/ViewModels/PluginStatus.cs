/*
 * Lists the four states a plugin can be in.
 */
using System.Windows;
using WelvoNix.Models;
using WelvoNix.Services;

namespace WelvoNix.ViewModels
{
    public enum PluginStatus { NotInstalled, Installed, UpdateAvailable, Processing }
}
