/*
 * Declares one check that reports whether Revit is currently running.
 */
namespace WelvoNix.Services
{
    public interface IRevitService
    {
        bool IsRevitRunning();
    }
}
