using System;
using System.Threading;
using System.Threading.Tasks;

namespace PeldaRel.Services
{
    // Placeholder until the updater lands.
    public static class UpdateService
    {
        public static Task<UpdateCheckResult> CheckForUpdatesAsync(string baseUrl) => throw new NotImplementedException();
        public static Task DownloadUpdateAsync(UpdateCheckResult result, string path, IProgress<UpdateProgress> progress, CancellationToken token) => throw new NotImplementedException();
        public static void InstallUpdate(string path, UpdateCheckResult result, bool forceReplace) => throw new NotImplementedException();
    }
}
