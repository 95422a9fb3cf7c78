using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using PeldaRel.Services;
using Xunit;

namespace PeldaRel.Tests
{
    // Sets FENTETO_API_URL, which other tests read too.
    [Collection("AppData")]
    public class UpdateServiceTests : IDisposable
    {
        // Answers the update check and serves the installer on 127.0.0.1; FENTETO_API_URL points
        // the service here, as a run against the stand-in does.
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly byte[] _installer = new byte[3 * 1024 * 1024];
        private readonly string _path = Path.Combine(Path.GetTempPath(), $"upd-{Guid.NewGuid():N}.bin");
        private string _latest = "1.4.0";
        private int _checkStatus = 200;
        private bool _stall;
        private int _installerRequests;

        public UpdateServiceTests()
        {
            new Random(7).NextBytes(_installer);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Environment.SetEnvironmentVariable("FENTETO_API_URL", $"http://127.0.0.1:{port}");
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    var response = context.Response;
                    try
                    {
                        if (context.Request.Url.AbsolutePath == "/api/updates/latest")
                        {
                            Assert.Equal("1.3.22", context.Request.QueryString["version"]);
                            response.StatusCode = _checkStatus;
                            var json = _checkStatus == 200
                                ? $"{{\"latest_version\":\"{_latest}\",\"mandatory\":true,\"changelog\":\"fixes\",\"download_url\":\"/files/setup.exe\"}}"
                                : "{\"detail\":\"down\"}";
                            var body = System.Text.Encoding.UTF8.GetBytes(json);
                            await response.OutputStream.WriteAsync(body);
                        }
                        else
                        {
                            Interlocked.Increment(ref _installerRequests);
                            response.ContentLength64 = _installer.Length;
                            for (int offset = 0; offset < _installer.Length; offset += 64 * 1024)
                            {
                                // A stalled download sends a quarter of the file, then nothing more.
                                if (_stall && offset >= _installer.Length / 4) await Task.Delay(-1, _stop.Token);
                                await response.OutputStream.WriteAsync(_installer.AsMemory(offset, 64 * 1024));
                            }
                        }
                        response.Close();
                    }
                    catch
                    {
                        response.Abort();
                    }
                });
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FENTETO_API_URL", null);
            _stop.Cancel();
            _listener.Close();
            File.Delete(_path);
        }

        [Fact]
        public async Task CheckOffersOnlyANewerVersion()
        {
            // The address the app passes is replaced by FENTETO_API_URL.
            var result = await UpdateService.CheckForUpdatesAsync("http://127.0.0.1:1");
            Assert.True(result.HasUpdate);
            Assert.Equal("1.4.0", result.LatestVersion);
            Assert.True(result.Mandatory);
            Assert.Equal("fixes", result.Changelog);
            Assert.Equal(Environment.GetEnvironmentVariable("FENTETO_API_URL") + "/files/setup.exe", result.DownloadUrl);

            _latest = "1.3.22";
            Assert.False((await UpdateService.CheckForUpdatesAsync("http://127.0.0.1:1")).HasUpdate);
        }

        [Fact]
        public async Task CheckThrowsWhenTheServiceFails()
        {
            _checkStatus = 503;
            var error = await Assert.ThrowsAnyAsync<Exception>(() => UpdateService.CheckForUpdatesAsync("http://127.0.0.1:1"));
            Assert.Contains("503", error.Message);
        }

        [Fact]
        public async Task DownloadWritesTheWholeFileAndReachesHundred()
        {
            var result = await UpdateService.CheckForUpdatesAsync("http://127.0.0.1:1");
            var reports = new List<UpdateProgress>();
            await UpdateService.DownloadUpdateAsync(result, _path, new Recorder(reports), CancellationToken.None);

            Assert.Equal(_installer, File.ReadAllBytes(_path));
            Assert.Equal(100, reports[^1].ProgressPercentage);
            Assert.True(reports[^1].SpeedBytesPerSecond > 0);
        }

        [Fact]
        public async Task CancelledTokenStopsTheDownload()
        {
            var result = await UpdateService.CheckForUpdatesAsync("http://127.0.0.1:1");
            _stall = true;
            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            var download = UpdateService.DownloadUpdateAsync(result, _path, null, cancel.Token);

            // The server never sends the rest: only the token ends the download.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task StageLeavesTheQuestionToTheDialogWhenTheWindowIsShown()
        {
            // App needs the UI to be constructed; StageAsync reads only StartMinimized of it.
            var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
            app.StartMinimized = false;
            var result = await UpdateService.CheckForUpdatesAsync("http://127.0.0.1:1");

            Assert.False(await AutomaticUpdates.StageAsync(app, result));
            Assert.Equal(0, _installerRequests);
        }

        // Reports synchronously, so the last report is in the list when the download returns.
        private sealed class Recorder : IProgress<UpdateProgress>
        {
            private readonly List<UpdateProgress> _reports;
            public Recorder(List<UpdateProgress> reports) => _reports = reports;
            public void Report(UpdateProgress value) => _reports.Add(value);
        }
    }
}
