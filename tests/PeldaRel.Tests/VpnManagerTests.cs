using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using PeldaRel.Services;
using Xunit;

namespace PeldaRel.Tests;

/// <summary>
/// A data folder of the tests' own with the stand-in cores installed by stubs/install-cores.sh, and
/// the HTTP listener that requests through the tunnel must reach.
/// </summary>
public sealed class CoresFixture : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "peldarel-vpn-" + Guid.NewGuid().ToString("N"));
    public readonly string Url;
    public int Hits;
    private readonly HttpListener _listener = new();

    public CoresFixture()
    {
        var repo = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo);
        using var install = Process.Start("sh", new[] { Path.Combine(repo, "stubs", "install-cores.sh"), Path.Combine(Root, "FenteTo", "Core") });
        install.WaitForExit();
        Assert.Equal(0, install.ExitCode);
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try { var context = await _listener.GetContextAsync(); Interlocked.Increment(ref Hits); context.Response.StatusCode = 204; context.Response.Close(); }
                catch { }
            }
        });
    }

    public void Dispose()
    {
        _listener.Close();
        try { Directory.Delete(Root, true); } catch { }
    }
}

[Collection("AppData")]
public sealed class VpnManagerTests : IClassFixture<CoresFixture>, IAsyncLifetime
{
    private readonly CoresFixture _fixture;
    private readonly VpnManager _vpn = VpnManager.Instance;
    private readonly List<ConnectionState> _states = new();
    private readonly string _account = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    private readonly string _token = Guid.NewGuid().ToString();
    private string CoreDir => Path.Combine(_fixture.Root, "FenteTo", "Core");

    public VpnManagerTests(CoresFixture fixture)
    {
        _fixture = fixture;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", fixture.Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(fixture.Root, "config"));
        Environment.SetEnvironmentVariable("FENTETO_PROBE_URL", fixture.Url + "probe");
        Environment.SetEnvironmentVariable("FENTETO_API_URL", "http://127.0.0.1:9");
        // A signed-in account whose diagnostics queue is enabled, so the events land in its file.
        var bound = new DiagnosticAccounts(Path.Combine(fixture.Root, "FenteTo", "diagnostics")).Confirm(_token, _account);
        bound.Queue.Configure(bound.Owner, new DiagnosticConfig(true, 1, "test", _account));
        File.WriteAllText(Path.Combine(fixture.Root, "FenteTo", "session.dat"), _token);
        _vpn.Client = new FenteToClient();
        _vpn.StateChanged += OnState;
    }

    private void OnState(object sender, ConnectionState state) { lock (_states) _states.Add(state); }
    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync()
    {
        await _vpn.DisconnectAsync();
        _vpn.StateChanged -= OnState;
    }

    private static VpnServer Vless() => SubParser.ParseUri("vless://2b6f0c3e-0d4a-4c5e-9f1e-1a2b3c4d5e6f@127.0.0.1:443?security=tls&sni=de.example&type=ws&path=%2Fws#Germany");

    private JsonElement Config() => JsonDocument.Parse(File.ReadAllText(Path.Combine(CoreDir, "config.json"))).RootElement;

    private static async Task<HttpStatusCode> ThroughTunnel(string url)
    {
        using var http = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{VpnManager.SocksPort}") });
        return (await http.GetAsync(url)).StatusCode;
    }

    private static async Task<bool> Until(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        return condition();
    }

    private async Task<DiagnosticEvent> Event(Func<DiagnosticEvent, bool> match)
    {
        var file = Path.Combine(_fixture.Root, "FenteTo", "diagnostics", _account + ".json");
        DiagnosticEvent found = null;
        await Until(() =>
        {
            try { found = JsonSerializer.Deserialize<DiagnosticQueueState>(File.ReadAllText(file)).events.FirstOrDefault(match); }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            return found != null;
        });
        return found;
    }

    private List<Process> Cores(string file = null) => Process.GetProcesses().Where(p =>
    {
        try { return p.MainModule?.FileName is { } path && path.StartsWith(CoreDir) && (file == null || Path.GetFileName(path) == file); }
        catch { return false; }
    }).ToList();

    [Theory]
    [InlineData("vless://2b6f0c3e-0d4a-4c5e-9f1e-1a2b3c4d5e6f@127.0.0.1:443?security=reality&sni=www.example.com&pbk=PUBKEY&sid=ab12&type=grpc&serviceName=svc#Germany", "vless", "PUBKEY")]
    [InlineData("hysteria2://secret@127.0.0.1:8443?sni=hy.example&obfs=salamander&obfs-password=obfspass#Finland", "hysteria2", "obfspass")]
    public async Task ConnectsThroughSingBoxAndMeasuresTheTunnel(string link, string type, string linkValue)
    {
        Assert.True(await _vpn.ConnectAsync(SubParser.ParseUri(link), false, "ProxySelected", new(), true));
        Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected }, _states);
        var proxy = Config().GetProperty("outbounds")[0];
        Assert.Equal(type, proxy.GetProperty("type").GetString());
        Assert.Contains(linkValue, proxy.GetRawText());
        var hits = _fixture.Hits;
        Assert.Equal(HttpStatusCode.NoContent, await ThroughTunnel(_fixture.Url));
        Assert.True(_fixture.Hits > hits);
        Assert.True(await _vpn.MeasureTunnelLatencyAsync(default) > 0);
        lock (VpnManager.CoreLogs) Assert.Contains(VpnManager.CoreLogs, l => l.Contains("[sing-box]") && l.Contains("outbound connection to 127.0.0.1"));
        Assert.NotNull(await Event(e => e.code == DiagnosticCode.VPN_READY));
        Assert.NotNull(await Event(e => e.code == DiagnosticCode.VPN_PROBE && e.probe_result == "OK"));
    }

    [Fact]
    public async Task ConfigCarriesSplitRuAndDnsRulesAndDisconnectStopsTheCore()
    {
        DnsFilterCache.Write(_token, new DnsFilterPolicy { Enabled = true, DohUrl = DnsFilterPolicy.Endpoint });
        Assert.True(await _vpn.ConnectAsync(Vless(), true, "BypassSelected", new() { "chrome.exe" }, true));
        var config = Config();
        var rules = JsonSerializer.Serialize(config.GetProperty("route").GetProperty("rules"));
        foreach (var rule in SplitRoutingPolicy.Rules(true, "BypassSelected", new[] { "chrome.exe" }).Append(RuBypassPolicy.RouteRule()).Append(new { port = 53, outbound = "dns-out" }))
            Assert.Contains(JsonSerializer.Serialize(rule), rules);
        Assert.Contains(JsonSerializer.Serialize(RuBypassPolicy.DnsRule(true)), JsonSerializer.Serialize(config.GetProperty("dns")));
        Assert.Equal(DnsFilterPolicy.Endpoint, config.GetProperty("dns").GetProperty("servers")[0].GetProperty("address").GetString());
        Assert.NotEmpty(Cores("sing-box.exe"));

        await _vpn.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, _vpn.State);
        Assert.Equal(DateTime.MinValue, _vpn.ConnectionStartTime);
        Assert.Empty(Cores());
        Assert.NotNull(await Event(e => e.code == DiagnosticCode.VPN_STOP));
    }

    [Fact]
    public async Task MissingCoreFailsTheConnect()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_fixture.Root, "empty")).FullName);
        Assert.False(await _vpn.ConnectAsync(Vless(), false, "ProxySelected", new(), false));
        Assert.Equal(ConnectionState.Disconnected, _vpn.State);
        lock (VpnManager.CoreLogs) Assert.Contains(VpnManager.CoreLogs, l => l.Contains("sing-box.exe не найдено"));
        Assert.NotNull(await Event(e => e.code == DiagnosticCode.VPN_ERROR_CORE_START));
    }

    [Fact]
    public async Task KilledCoreDisconnectsAndReportsItsExit()
    {
        Assert.True(await _vpn.ConnectAsync(Vless(), false, "ProxySelected", new(), false));
        Cores("sing-box.exe").ForEach(p => p.Kill());
        Assert.True(await Until(() => _vpn.State == ConnectionState.Disconnected));
        Assert.Equal(DiagnosticComponent.SING_BOX, (await Event(e => e.recovery_reason == "CORE_EXITED"))?.component);
    }

    [Fact]
    public async Task DisconnectDuringConnectCancelsIt()
    {
        var connect = _vpn.ConnectAsync(Vless(), false, "ProxySelected", new(), false);
        Assert.Equal(ConnectionState.Connecting, _vpn.State);
        await _vpn.DisconnectAsync();
        Assert.False(await connect);
        Assert.Equal(ConnectionState.Disconnected, _vpn.State);
        Assert.NotNull(await Event(e => e.code == DiagnosticCode.VPN_CANCELLED));
    }

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string TrustTunnelLink()
    {
        var data = new List<byte> { 0, 0, 0 };
        void Add(int tag, byte[] value) { data.Add((byte)tag); data.Add((byte)value.Length); data.AddRange(value); }
        foreach (var (tag, value) in new[] { (1, "localhost"), (2, "127.0.0.1:8443"), (3, "tt-sni.example"), (5, "ttuser"), (6, "ttpass") }) Add(tag, Encoding.UTF8.GetBytes(value));
        Add(9, new byte[] { 1 });
        return "tt://?" + Base64Url(data.ToArray()) + "#Poland";
    }

    private static string AmneziaWgLink()
    {
        var json = Encoding.UTF8.GetBytes("{\"client_priv_key\":\"PRIVKEY\",\"client_ip\":\"10.8.0.2\",\"server_pub_key\":\"PUBKEY\",\"server_address\":\"127.0.0.1:51820\",\"Jc\":\"4\"}");
        using var packed = new MemoryStream();
        packed.Write(new byte[] { 0, 0, 0, (byte)json.Length, 0x78, 0x9c });
        using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal, true)) deflate.Write(json);
        return "vpn://" + Base64Url(packed.ToArray()) + "#USA";
    }

    [Theory]
    [InlineData("vless://2b6f0c3e-0d4a-4c5e-9f1e-1a2b3c4d5e6f@127.0.0.1:443?type=xhttp&security=tls&sni=cdn.example&path=%2Fx#Italy", "xray.exe", "xray_config.json", "cdn.example")]
    [InlineData("olcrtc://wbstream?vp8channel@room-7#0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef$Czech", "olcrtc.exe", "olcrtc.json", "room-7")]
    [InlineData("naive+https://user:pass@127.0.0.1:443#Germany", "naive.exe", "naive.json", "https://user:pass@127.0.0.1:443")]
    [InlineData("tt", "trusttunnel_client.exe", "trusttunnel.toml", "custom_sni = \"tt-sni.example\"")]
    [InlineData("awg", "awgproxy.exe", "wireproxy.conf", "PrivateKey = PRIVKEY")]
    public async Task HelperProtocolConnectsThroughItsHelper(string link, string helper, string file, string linkValue)
    {
        var server = SubParser.ParseUri(link switch { "tt" => TrustTunnelLink(), "awg" => AmneziaWgLink(), _ => link });
        Assert.True(await _vpn.ConnectAsync(server, false, "ProxySelected", new(), false));
        Assert.Contains(linkValue, File.ReadAllText(Path.Combine(CoreDir, file)));
        var proxy = Config().GetProperty("outbounds")[0];
        Assert.Equal("socks", proxy.GetProperty("type").GetString());
        var hits = _fixture.Hits;
        Assert.Equal(HttpStatusCode.NoContent, await ThroughTunnel(_fixture.Url));
        Assert.True(_fixture.Hits > hits);

        Cores(helper).ForEach(p => p.Kill());
        Assert.True(await Until(() => _vpn.State == ConnectionState.Disconnected));
        Assert.Equal(DiagnosticComponent.HELPER, (await Event(e => e.recovery_reason == "CORE_EXITED"))?.component);
    }

    [Fact]
    public async Task Socks5LinkGoesStraightToItsServer()
    {
        // The server is a stand-in SOCKS5 port outside the Core folder's helpers.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var config = Path.Combine(_fixture.Root, "socks-server.json");
        File.WriteAllText(config, $"{{\"listen\":\"socks://127.0.0.1:{port}\",\"proxy\":\"https://socks.example\"}}");
        using var server = Process.Start(new ProcessStartInfo(Path.Combine(CoreDir, "naive.exe"), config) { RedirectStandardOutput = true });
        try
        {
            await Until(() => { try { using var c = new System.Net.Sockets.TcpClient("127.0.0.1", port); return true; } catch { return false; } });
            Assert.True(await _vpn.ConnectAsync(SubParser.ParseUri($"socks5://user:pass@127.0.0.1:{port}#Germany"), false, "ProxySelected", new(), false));
            var proxy = Config().GetProperty("outbounds")[0];
            Assert.Equal(port, proxy.GetProperty("server_port").GetInt32());
            Assert.Equal("user", proxy.GetProperty("username").GetString());
            Assert.Equal(HttpStatusCode.NoContent, await ThroughTunnel(_fixture.Url));
            Assert.DoesNotContain(Cores("naive.exe"), p => p.Id != server.Id);
        }
        finally { server.Kill(); }
    }
}
