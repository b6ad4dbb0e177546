/*
 * Reports whether any process named Revit is running, and disposes every process handle it
 * fetched.
 */
using System.Linq;

namespace WelvoNix.Services
{
    public class RevitService : IRevitService
    {
        public bool IsRevitRunning()
        {
            var processes = System.Diagnostics.Process.GetProcessesByName("Revit");
            try
            {
                return processes.Any(p =>
                {
                    try
                    {
                        return p.Threads.Count > 0;
                    }
                    catch
                    {
                        // A process whose thread list cannot be read still counts as running.
                        return true;
                    }
                });
            }
            finally
            {
                // Runs even when Any stops early, so unchecked handles are disposed too.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
    }
}
