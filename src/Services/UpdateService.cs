using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace PeldaRel.Services
{
    /// <summary>
    /// Asks the service for the latest version, downloads the installer and starts it.
    /// </summary>
    public static class UpdateService
    {
        public const string CurrentVersion = "1.3.22";

        private static readonly HttpClient _httpClient = new HttpClient();
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// FENTETO_API_URL, when set, replaces the address the caller passes. A non-success answer
        /// throws, so the caller can show why the check failed.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdatesAsync(string baseUrl)
        {
            var configured = Environment.GetEnvironmentVariable("FENTETO_API_URL");
            var root = (string.IsNullOrWhiteSpace(configured) ? baseUrl : configured).TrimEnd('/');

            using var response = await _httpClient.GetAsync($"{root}/api/updates/latest?version={CurrentVersion}");
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new Exception($"API Error {(int)response.StatusCode}: {body}");

            var result = JsonSerializer.Deserialize<UpdateCheckResult>(body, _jsonOptions) ?? new UpdateCheckResult();
            // A download address relative to the service is made absolute here, because the
            // download only gets the result.
            if (!string.IsNullOrEmpty(result.DownloadUrl))
                result.DownloadUrl = new Uri(new Uri(root + "/"), result.DownloadUrl).AbsoluteUri;
            result.HasUpdate = Version.TryParse(result.LatestVersion, out var latest)
                && latest > Version.Parse(CurrentVersion);
            return result;
        }

        /// <summary>
        /// Streams the installer to path; progress (may be null) gets the percentage, when the size
        /// is known, and the average speed, at most about every 200 ms and once at the end.
        /// </summary>
        public static async Task DownloadUpdateAsync(UpdateCheckResult result, string path, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            using var response = await _httpClient.GetAsync(result.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;

            var clock = Stopwatch.StartNew();
            long received = 0;
            long lastReport = 0;
            UpdateProgress Snapshot(bool done) => new UpdateProgress
            {
                ProgressPercentage = done ? 100 : total > 0 ? received * 100.0 / total.Value : 0,
                SpeedBytesPerSecond = received / Math.Max(clock.Elapsed.TotalSeconds, 0.001)
            };

            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    received += read;
                    if (clock.ElapsedMilliseconds - lastReport >= 200)
                    {
                        lastReport = clock.ElapsedMilliseconds;
                        progress?.Report(Snapshot(false));
                    }
                }
            }

            progress?.Report(Snapshot(true));
        }

        /// <summary>
        /// Starts the installer and quits. Off Windows the file is marked executable and started
        /// directly; a file the system cannot run throws and the app stays open. forceReplace ends
        /// the process at once (usable from any thread) instead of asking the application to exit.
        /// </summary>
        public static void InstallUpdate(string path, UpdateCheckResult result, bool forceReplace)
        {
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);

            using (Process.Start(new ProcessStartInfo(path) { UseShellExecute = OperatingSystem.IsWindows() })) { }

            if (forceReplace)
                Environment.Exit(0);
            Application.Current?.Exit();
        }
    }
}
