using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PeldaRel.Services
{
    /// <summary>
    /// Installs an update found at launch without a dialog when nobody can be asked.
    /// </summary>
    public static class AutomaticUpdates
    {
        /// <summary>
        /// Only an app started minimized with the tunnel down installs by itself; otherwise, or
        /// when the download or the installer fails, it answers false and App's dialog asks.
        /// </summary>
        public static async Task<bool> StageAsync(App app, UpdateCheckResult result)
        {
            if (app == null || !app.StartMinimized || VpnManager.Instance.State != ConnectionState.Disconnected)
                return false;

            // The same file SettingsPage downloads to.
            string path = Path.Combine(Path.GetTempPath(), "PeldaRel_Setup.exe");
            try
            {
                await UpdateService.DownloadUpdateAsync(result, path, null, CancellationToken.None);
                // Called off the UI thread, so the process is ended directly.
                UpdateService.InstallUpdate(path, result, forceReplace: true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
