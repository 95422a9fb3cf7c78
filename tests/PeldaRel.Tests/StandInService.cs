using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PeldaRel.Tests;

/// <summary>
/// Builds and starts the stand-in FenteTo service (stubs/FenteToService) on a free loopback port
/// and keeps its console lines, where it prints emailed codes, bot codes and reports.
/// </summary>
public sealed class StandInService : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();
    public string BaseUrl { get; }
    public static string RepoRoot { get; } = FindRoot();

    public StandInService() : this("") { }

    // Fixtures that need start arguments (an update to offer, an admin) derive with their own.
    protected StandInService(string arguments)
    {
        var project = Path.Combine(RepoRoot, "stubs", "FenteToService");
        var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{project}\" -nologo -v q") { RedirectStandardOutput = true });
        var buildLog = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        if (build.ExitCode != 0) throw new InvalidOperationException("stand-in build failed:\n" + buildLog);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        var dll = Path.Combine(project, "bin", "Debug", "net10.0", "FenteToService.dll");
        _process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --servers \"{Path.Combine(project, "servers.txt")}\" {arguments}")
            { RedirectStandardOutput = true, RedirectStandardError = true },
        };
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        WaitForLine("FenteTo stand-in service on", TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Waits for a console line containing marker, takes it off the list and returns what
    /// follows the marker.
    /// </summary>
    public string WaitForLine(string marker, TimeSpan? timeout = null)
    {
        var until = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (DateTime.UtcNow < until)
        {
            lock (_lines)
            {
                var index = _lines.FindIndex(l => l.Contains(marker, StringComparison.Ordinal));
                if (index >= 0)
                {
                    var line = _lines[index];
                    _lines.RemoveAt(index);
                    return line[(line.IndexOf(marker, StringComparison.Ordinal) + marker.Length)..].Trim();
                }
            }
            if (_process.HasExited) break;
            Thread.Sleep(50);
        }
        throw new TimeoutException($"stand-in printed no line with '{marker}'");
    }

    /// <summary>
    /// Calls one of the stand-in-only endpoints (the bot, the payment provider, promo codes).
    /// </summary>
    public async Task<string> StubPostAsync(string path, string json = "{}")
    {
        using var http = new HttpClient();
        var response = await http.PostAsync(BaseUrl + path, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"{path}: {(int)response.StatusCode} {body}");
        return body;
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        _process.Dispose();
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "FenteToService"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/FenteToService not found above the test output");
    }
}
