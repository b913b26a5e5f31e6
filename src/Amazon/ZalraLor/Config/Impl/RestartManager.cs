using System.Diagnostics;

namespace Amazon.ZalraLor.Config.Impl
{
    /// <summary>
    /// Asks the system for a restart, so that a join or a rename takes effect.
    /// </summary>
    public class RestartManager
    {
        public void RebootMachine()
        {
            var startInfo = new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }
    }
}
