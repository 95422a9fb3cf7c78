using System.Diagnostics;
using PeldaRel.Services;
using Xunit;

namespace PeldaRel.Tests
{
    public class AppScannerTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("scan-").FullName;
        private readonly List<Process> _started = new List<Process>();

        // A copy of sleep under a name no other process has, so the scan result can be told apart.
        private string StartSleeper()
        {
            var name = "sleeper-" + Guid.NewGuid().ToString("N")[..8];
            var path = Path.Combine(_folder, name);
            // Needs /usr/bin/sleep, so this test only runs where that binary exists.
            File.Copy("/usr/bin/sleep", path);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            _started.Add(Process.Start(path, "30"));
            return name;
        }

        public void Dispose()
        {
            // Each sleeper runs for 30 seconds, so kill and reap it before deleting the folder
            // that holds its executable.
            foreach (var process in _started) { process.Kill(); process.WaitForExit(); }
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task ScanListsRunningAppsAndRescansOnlyOnRefresh()
        {
            var first = StartSleeper();
            var scan = await AppScanner.ScanAsync(true);
            var entry = Assert.Single(scan, a => a.ProcessName == first);
            Assert.True(entry.IsRunning);
            // The scan must come back sorted by Name, culture-aware and case-insensitive.
            Assert.Equal(scan.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).Select(a => a.Name), scan.Select(a => a.Name));

            var second = StartSleeper();
            // With false the cached list is returned: it is the same instance and lacks the
            // sleeper started after the first scan.
            var reused = await AppScanner.ScanAsync(false);
            Assert.Same(scan, reused);
            Assert.DoesNotContain(reused, a => a.ProcessName == second);

            var fresh = await AppScanner.ScanAsync(true);
            Assert.Contains(fresh, a => a.ProcessName == second);
        }

        [Fact]
        public void NoIconForAnEmptyPath()
        {
            // An empty path gives null and zeroes both sizes.
            Assert.Null(AppScanner.ExtractIconBytes("", out int width, out int height));
            Assert.Equal(0, width);
            Assert.Equal(0, height);
        }
    }
}
