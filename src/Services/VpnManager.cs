/*
 * Runs one VPN connection at a time as a Session. ConnectAsync picks or starts a helper core for
 * the protocol, writes sing-box's config.json, starts sing-box and waits until its local SOCKS
 * port answers, then marks the session Ready and raises Connected. _gate guards the current
 * session, its Ready and ExitReported flags and the registration of its processes, so
 * DisconnectAsync, a failed connect and a process's exit event agree on which session is current.
 * Once connected, MonitorAsync feeds route diagnostics and runs tunnel probes, and an unexpected
 * core exit triggers a disconnect. All core output goes to the static CoreLogs list, which is
 * capped at MaxCoreLogs lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PeldaRel.Tests")]

namespace PeldaRel.Services
{
    /// <summary>
    /// Starts the protocol's helper core, if it has one, then sing-box with a config built from
    /// the routing policies, and reports Connected once sing-box's socks-in inbound accepts.
    /// </summary>
    public class VpnManager
    {
        /// <summary>
        /// sing-box's socks-in inbound listens here; WaitForSocksAsync waits on this port and
        /// MeasureTunnelLatencyAsync sends its probe through it.
        /// </summary>
        public const int SocksPort = 10808;
        /// <summary>
        /// Local SOCKS ports of the naive, TrustTunnel and AmneziaWG helpers; each helper's config
        /// makes it listen on its port, and Socks points sing-box's proxy outbound at the same
        /// port.
        /// </summary>
        public const int NaivePort = 29810;
        public const int TrustTunnelPort = 29811;
        public const int AmneziaWgPort = 29812;
        /// <summary>
        /// Written into the config's clash_api section and polled by MonitorAsync for /connections.
        /// </summary>
        public const string ClashApi = "127.0.0.1:9090";
        /// <summary>
        /// Used when FENTETO_PROBE_URL is unset.
        /// </summary>
        const string DefaultProbeUrl = "https://www.gstatic.com/generate_204";
        /// <summary>
        /// Log drops the oldest lines beyond this count.
        /// </summary>
        const int MaxCoreLogs = 2000;

        private static VpnManager _instance;
        /// <summary>
        /// Created on first use, which the pages make on the UI thread; StateChanged is raised there.
        /// </summary>
        public static VpnManager Instance => _instance ??= new VpnManager();
        /// <summary>
        /// Shared by every instance and filled by output handlers on other threads, so writes go
        /// through lock (CoreLogs).
        /// </summary>
        public static List<string> CoreLogs { get; } = new();
        /// <summary>
        /// Raised with a null sender on whatever thread logged the line.
        /// </summary>
        public static event EventHandler CoreLogsUpdated;
        /// <summary>
        /// Both the core executables and the generated configs live here; KillOrphanedCores treats
        /// any process running from this folder as a leftover.
        /// </summary>
        internal static string CoreDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo", "Core");

        public event EventHandler<ConnectionState> StateChanged;
        /// <summary>
        /// SetState assigns this before the event is dispatched, so a reader can see the new value
        /// before the handlers run.
        /// </summary>
        public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
        /// <summary>
        /// Set at the start of a connect, before Connected, and cleared only on the final
        /// Disconnected.
        /// </summary>
        public VpnServer CurrentServer { get; private set; }
        /// <summary>
        /// MinValue while not connected; set just before Connected is raised and reset on the final
        /// Disconnected.
        /// </summary>
        public DateTime ConnectionStartTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// The API client whose Diagnostics and RouteDiagnostics get the events; the app's own
        /// unless set.
        /// </summary>
        internal FenteToClient Client
        {
            // An explicitly set client wins; otherwise the running App's ApiClient is used, and
            // with no App this is null and every diagnostics call is skipped by the
            // null-conditional calls.
            get => _client ?? (Microsoft.UI.Xaml.Application.Current as App)?.ApiClient;
            set => _client = value;
        }
        private FenteToClient _client;
        /// <summary>
        /// Captured on the constructing thread; SetState uses it, or else _context, to raise
        /// StateChanged on that thread.
        /// </summary>
        private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcher;
        private readonly SynchronizationContext _context;
        /// <summary>
        /// Guards _session and the assignment of a session's Ready, ExitReported, Core and Helper.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// The current connection attempt or connection, null when nothing runs; DisconnectAsync
        /// clears it before stopping processes, so callbacks of the old session can see that they
        /// are stale.
        /// </summary>
        private Session _session;

        /// <summary>
        /// Everything tied to one connect call; callbacks compare their session with _session to
        /// ignore one that has been replaced.
        /// </summary>
        private sealed class Session
        {
            /// <summary>
            /// Cancelled by DisconnectAsync; this stops the connect's waits, MonitorAsync's loop
            /// and any further process start, since Start checks it under the lock.
            /// </summary>
            public readonly CancellationTokenSource Cancel = new();
            public VpnServer Server;
            public Process Core, Helper;
            /// <summary>
            /// Ready is set only after sing-box's port answers; ExitReported limits OnExited to one
            /// report per session.
            /// </summary>
            public bool Ready, ExitReported;
            // Each connection starts its own probe log, so its first result is always recorded.
            public readonly ProbeLogThrottle ProbeLog = new();
        }

        /// <summary>
        /// Marks a core's own failure (missing file, early exit, port never opened); ConnectAsync
        /// records it, like a Win32Exception, as VPN_ERROR_CORE_START instead of VPN_ERROR.
        /// </summary>
        private sealed class CoreException : Exception
        {
            public CoreException(string message) : base(message) { }
        }

        private VpnManager()
        {
            // Off a UI thread this can fail or return null; the manager then falls back to the
            // synchronization context or to direct calls.
            try { _dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread(); } catch { }
            _context = SynchronizationContext.Current;
        }

        /// <summary>
        /// Raises StateChanged on the creating thread: queued to the dispatcher when called from
        /// another thread, posted to the captured context when there is no dispatcher, and invoked
        /// inline when already on that thread or when neither exists.
        /// </summary>
        private void SetState(ConnectionState state)
        {
            State = state;
            // Without a UI thread (tests) the event is raised directly.
            if (_dispatcher != null && !_dispatcher.HasThreadAccess) _dispatcher.TryEnqueue(() => StateChanged?.Invoke(this, state));
            else if (_dispatcher == null && _context != null && SynchronizationContext.Current != _context) _context.Post(_ => StateChanged?.Invoke(this, state), null);
            else StateChanged?.Invoke(this, state);
        }

        private static void Log(string line)
        {
            // Trimming keeps the newest MaxCoreLogs lines; for example, at 2001 lines
            // RemoveRange(0, 1) drops the single oldest one.
            lock (CoreLogs)
            {
                CoreLogs.Add($"[{DateTime.Now:HH:mm:ss}] {line}");
                if (CoreLogs.Count > MaxCoreLogs) CoreLogs.RemoveRange(0, CoreLogs.Count - MaxCoreLogs);
            }
            // Invoked after the lock is released, so a slow handler does not hold up other threads
            // that are logging.
            CoreLogsUpdated?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Stops every process whose file lies in the Core folder, left from an earlier run.
        /// </summary>
        public static void KillOrphanedCores()
        {
            // The trailing separator makes the prefix match only files inside the Core folder, not
            // a sibling folder whose name merely starts the same way.
            var folder = Path.GetFullPath(CoreDirectory) + Path.DirectorySeparatorChar;
            foreach (var process in Process.GetProcesses())
            {
                // Every Process object returned by GetProcesses is disposed, whether it is killed
                // or skipped.
                using (process)
                {
                    try
                    {
                        // MainModule throws for processes this app cannot inspect, and the empty
                        // catch skips those; only a module path under the Core folder goes on to
                        // the kill.
                        if (process.MainModule?.FileName?.StartsWith(folder, StringComparison.OrdinalIgnoreCase) != true) continue;
                        // Kill(true) also ends the process's children; the wait allows up to 3 s
                        // before moving to the next process.
                        process.Kill(true);
                        process.WaitForExit(3000);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Compares the lower-cased protocol name; a null server or protocol, or any name not
        /// listed, gives UNKNOWN.
        /// </summary>
        private static DiagnosticProtocol Protocol(VpnServer server) => (server?.Protocol ?? "").ToLowerInvariant() switch
        {
            "vless" => DiagnosticProtocol.VLESS, "naiveproxy" => DiagnosticProtocol.NAIVE,
            "trusttunnel" => DiagnosticProtocol.TRUSTTUNNEL, "amneziawg" => DiagnosticProtocol.AWG,
            "olcrtc" => DiagnosticProtocol.OLCRTC, "cdn" => DiagnosticProtocol.CDN,
            _ => DiagnosticProtocol.UNKNOWN
        };

        /// <summary>
        /// Upper-cased so that Location can parse it as a DiagnosticLocation member name.
        /// </summary>
        private static string Country(VpnServer server) => LocationNames.CountryCode(server.Name, server.Host).ToUpperInvariant();

        /// <summary>
        /// A country code with no matching enum member gives UNKNOWN.
        /// </summary>
        private static DiagnosticLocation Location(VpnServer server) =>
            Enum.TryParse<DiagnosticLocation>(Country(server), out var location) ? location : DiagnosticLocation.UNKNOWN;

        /// <summary>
        /// Returns true once Connected. Returns false when a disconnect cancels the attempt or any
        /// step fails, after the reason is logged and recorded.
        /// </summary>
        public async Task<bool> ConnectAsync(VpnServer server, bool splitTunnelingEnabled, string splitTunnelingMode, List<string> splitTunnelingApps, bool manageDns)
        {
            // Any state other than Disconnected is stopped first, so only one session's cores run.
            if (State != ConnectionState.Disconnected) await DisconnectAsync();
            var session = new Session { Server = server };
            // Published before any core starts, so Start, OnExited and DisconnectAsync compare
            // against this session and a concurrent disconnect can cancel it.
            lock (_gate) _session = session;
            var token = session.Cancel.Token;
            CurrentServer = server;
            SetState(ConnectionState.Connecting);
            // Taken once, so the whole attempt reports to the same diagnostics object.
            var diagnostics = Client?.Diagnostics;
            diagnostics?.RecordServer(DiagnosticCode.VPN_START, server);
            var watch = Stopwatch.StartNew();
            Log($"Подключение: {server.Protocol} {server.Name}");
            try
            {
                var folder = CoreDirectory;
                Directory.CreateDirectory(folder);
                // Checked before any helper starts, so a missing sing-box fails at once as a
                // core-start error.
                if (!File.Exists(Path.Combine(folder, "sing-box.exe"))) throw new CoreException("Ядро sing-box.exe не найдено в " + folder);
                // The DNS filter's error text fails the connect and reaches the core log.
                var dnsFilter = DnsFilterCache.Read(Client?.AccessToken).CheckedUrl((Microsoft.UI.Xaml.Application.Current as App)?.XboxDnsEnabled ?? false);
                // The helper starts first because sing-box's proxy outbound points at the helper's
                // local port, and the bypass rule needs the server's resolved addresses.
                var (proxy, bypass) = await StartHelperAsync(session, folder, token);
                // A null list counts as empty, both in the config and in the route diagnostics
                // report.
                var apps = splitTunnelingApps ?? new List<string>();
                // Rewritten on every connect; sing-box reads it relative to the Core working
                // directory that Start sets.
                File.WriteAllText(Path.Combine(folder, "config.json"), BuildConfig(proxy, bypass, splitTunnelingEnabled, splitTunnelingMode, apps, manageDns, dnsFilter));
                // The false flag stores the process as session.Core; each output line is redacted
                // before it is logged.
                Start(session, "sing-box.exe", new[] { "run", "-c", "config.json" }, line => "[sing-box] " + LogRedactor.Redact(line), false);
                // Throws if sing-box exits or its port stays closed for 20 s, which lands in the
                // error catch.
                await WaitForSocksAsync(session.Core, "sing-box", SocksPort, token);
                // Checked under the lock DisconnectAsync cancels under: either the disconnect has
                // already cancelled and this throws into the cancel catch, or Ready is set first
                // and the disconnect later records VPN_STOP.
                lock (_gate)
                {
                    token.ThrowIfCancellationRequested();
                    session.Ready = true;
                }
                // Set before Connected is raised, so handlers can read it.
                ConnectionStartTime = DateTime.Now;
                SetState(ConnectionState.Connected);
                Log($"Подключено за {watch.ElapsedMilliseconds} мс");
                diagnostics?.Record(DiagnosticCode.VPN_READY, Protocol(server), Location(server), duration: watch.ElapsedMilliseconds);
                Client?.RouteDiagnostics?.Settings(splitTunnelingEnabled, splitTunnelingMode, apps, manageDns, dnsFilter != null, server.Protocol, Country(server), true);
                // Not awaited; the monitor runs until the session's token is cancelled and handles
                // its own errors.
                _ = MonitorAsync(session);
                // An exit between start and Ready was not reported; it is now.
                if (session.Core.HasExited || session.Helper?.HasExited == true) OnExited(session);
                return true;
            }
            // Whatever a cancelled connect throws (a core killed by the disconnect too) is the cancel.
            catch (Exception) when (token.IsCancellationRequested)
            {
                Log("Подключение отменено.");
                diagnostics?.RecordServer(DiagnosticCode.VPN_CANCELLED, server);
                return false;
            }
            catch (Exception ex)
            {
                Log("Ошибка подключения: " + LogRedactor.Redact(ex.Message));
                // Process.Start throws Win32Exception when a file cannot be run, so that also
                // counts as a core-start error.
                diagnostics?.RecordServer(ex is CoreException or System.ComponentModel.Win32Exception ? DiagnosticCode.VPN_ERROR_CORE_START : DiagnosticCode.VPN_ERROR, server);
                // If another connect or a disconnect has already replaced or cleared this session,
                // it is left alone; otherwise DisconnectAsync stops the cores that did start.
                lock (_gate) if (_session != session) return false;
                await DisconnectAsync();
                return false;
            }
        }

        /// <summary>
        /// Takes and clears the current session under _gate, cancels it, kills its processes on a
        /// pool thread and records VPN_STOP only for a session that reached Ready. With no session
        /// it returns without any state change.
        /// </summary>
        public async Task DisconnectAsync()
        {
            Session session;
            lock (_gate)
            {
                session = _session;
                _session = null;
                // Cancelling inside the lock pairs with the Ready check in ConnectAsync and the
                // check in Start, so no process of this session starts after it is taken.
                session?.Cancel.Cancel();
            }
            if (session == null) return;
            SetState(ConnectionState.Disconnecting);
            await Task.Run(() =>
            {
                // Either entry may be null when the connect failed before starting that process.
                foreach (var process in new[] { session.Core, session.Helper })
                {
                    // Each kill waits up to 5 s; errors from an exited or inaccessible process are
                    // ignored, so the other process is still stopped.
                    try { if (process != null && !process.HasExited) { process.Kill(true); process.WaitForExit(5000); } } catch { }
                }
            });
            // A session cancelled before Ready was already recorded as VPN_CANCELLED by
            // ConnectAsync, so no stop is recorded for it.
            if (session.Ready)
            {
                Client?.Diagnostics?.RecordServer(DiagnosticCode.VPN_STOP, session.Server);
                Client?.RouteDiagnostics?.Disconnected();
                Log("Отключено.");
            }
            // If a new connect published its session while the kills ran, the state and
            // CurrentServer are left to that connect and Disconnected is not raised.
            lock (_gate) if (_session != null) return;
            ConnectionStartTime = DateTime.MinValue;
            CurrentServer = null;
            SetState(ConnectionState.Disconnected);
        }

        /// <summary>
        /// Time of an HTTPS request to FENTETO_PROBE_URL through socks-in: null while not connected,
        /// negative when it fails.
        /// </summary>
        public async Task<int?> MeasureTunnelLatencyAsync(CancellationToken token)
        {
            // Read once, so the probe and its diagnostics use the same session even if a
            // disconnect clears the field meanwhile.
            var session = _session;
            if (State != ConnectionState.Connected || session?.Ready != true) return null;
            var url = Environment.GetEnvironmentVariable("FENTETO_PROBE_URL") ?? DefaultProbeUrl;
            var watch = Stopwatch.StartNew();
            string result;
            int status = 0;
            try
            {
                // Each call builds its own handler and client so the request goes through socks-in
                // on loopback.
                using var handler = new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{SocksPort}"), UseProxy = true };
                // The 10 s timeout surfaces as an OperationCanceledException the caller's token
                // did not cause, which TunnelProbeFailure.Result turns into TIMEOUT.
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
                // status stays 0 when no response arrives.
                status = (int)response.StatusCode;
                result = response.IsSuccessStatusCode ? TunnelProbeFailure.Ok : "HTTP";
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex) { result = TunnelProbeFailure.Result(ex); }
            var elapsed = watch.ElapsedMilliseconds;
            // The session's ProbeLog decides from probe, result, status and the current tick count
            // whether this result is recorded.
            if (session.ProbeLog.ShouldRecord(TunnelProbeFailure.Probe, result, status, Environment.TickCount64))
                Client?.Diagnostics?.Record(DiagnosticCode.VPN_PROBE, Protocol(session.Server), Location(session.Server), status: status, duration: elapsed, probe: TunnelProbeFailure.Probe, probeResult: result);
            // A success is at least 1 ms, so a successful value is always positive: 0 ms gives 1,
            // 137 ms gives 137, and any other result gives -1.
            return result == TunnelProbeFailure.Ok ? (int)Math.Max(1, elapsed) : -1;
        }

        /// <summary>
        /// While connected: sing-box's connections to route diagnostics every 5 s, a tunnel probe
        /// every minute.
        /// </summary>
        private async Task MonitorAsync(Session session)
        {
            // One client serves every poll; its 3 s timeout bounds each /connections request.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var token = session.Cancel.Token;
            // tick counts 5 s rounds, so tick % 12 == 0 runs the probe every 12 × 5 = 60 s, plus
            // the time the requests take.
            for (int tick = 1; !token.IsCancellationRequested; tick++)
            {
                try
                {
                    // The delay comes first, so the first sample is taken 5 s after connecting.
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                    var routes = Client?.RouteDiagnostics;
                    // Re-read each round; while it is null the API is not polled.
                    if (routes != null)
                    {
                        // The parsed document is disposed at the end of the block, so Sample must
                        // finish with RootElement before returning.
                        using var document = JsonDocument.Parse(await http.GetStringAsync($"http://{ClashApi}/connections", token));
                        routes.Sample(document.RootElement);
                    }
                    if (tick % 12 == 0) await MeasureTunnelLatencyAsync(token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch { }
            }
        }

        /// <summary>
        /// Called from each core's Exited event and once after Ready in ConnectAsync; exits of
        /// replaced sessions or of sessions not yet Ready are left to the connect's own waits and
        /// catches.
        /// </summary>
        private void OnExited(Session session)
        {
            lock (_gate)
            {
                // Reported once, whether the exit event or the check after Ready sees it first.
                if (_session != session || !session.Ready || session.ExitReported) return;
                session.ExitReported = true;
            }
            // ProcessFailure.Capture looks at both processes; a null result means nothing to
            // report, and the connection is left as it is.
            var failure = ProcessFailure.Capture(session.Core, session.Helper);
            if (failure == null) return;
            Log($"Ядро {(failure.Component == DiagnosticComponent.HELPER ? "помощника" : "sing-box")} завершилось (код {failure.ExitCode?.ToString() ?? "?"}), отключение.");
            Client?.Diagnostics?.RecordCoreExit(session.Server, failure);
            // Not awaited, so the exit event's thread does not wait for the kills.
            _ = DisconnectAsync();
        }

        /// <summary>
        /// Starts one executable from the Core folder with both output streams redirected and
        /// stores it as the session's Helper or Core. Each line passes through filter, and a null
        /// from the filter drops the line.
        /// </summary>
        private void Start(Session session, string file, string[] arguments, Func<string, string> filter, bool helper)
        {
            var info = new ProcessStartInfo(Path.Combine(CoreDirectory, file))
            {
                WorkingDirectory = CoreDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            // EnableRaisingEvents is needed for the Exited event that drives OnExited.
            var process = new Process { StartInfo = info, EnableRaisingEvents = true };
            DataReceivedEventHandler output = (_, e) =>
            {
                // e.Data is null when a stream closes; that end marker is not logged.
                var line = e.Data == null ? null : filter(e.Data);
                if (line != null) Log(line);
            };
            process.OutputDataReceived += output;
            process.ErrorDataReceived += output;
            // Attached before the start, so an exit right after starting still reaches OnExited.
            process.Exited += (_, _) => OnExited(session);
            // Registered under the lock, so a disconnect either sees the process or cancels before
            // it starts.
            lock (_gate)
            {
                session.Cancel.Token.ThrowIfCancellationRequested();
                // Checked here, so a missing helper is logged with its file name and folder rather
                // than surfacing as a Win32Exception from Start.
                if (!File.Exists(info.FileName)) throw new CoreException($"Ядро {file} не найдено в {CoreDirectory}");
                process.Start();
                // Storing the process under the lock lets DisconnectAsync's kill loop see it.
                if (helper) session.Helper = process;
                else session.Core = process;
            }
            // These reads can begin only after Start, so they follow the locked block.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Ready once a SOCKS5 greeting on the port gets its answer; the core's exit or 20 s
        /// without an answer fail the connect.
        /// </summary>
        private static async Task WaitForSocksAsync(Process process, string name, int port, CancellationToken token)
        {
            // The 20 s limit counts from the first attempt and includes each attempt's up to 1 s
            // and the 200 ms pauses.
            var watch = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // An exit before the port opens fails at once with the exit code instead of
                // waiting out the 20 s.
                if (process.HasExited) throw new CoreException($"{name} завершился с кодом {process.ExitCode} до готовности.");
                try
                {
                    using var client = new TcpClient();
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Each attempt gets 1 s; the filter below tells this expiry apart from the
                    // caller's cancellation.
                    timeout.CancelAfter(1000);
                    await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
                    var stream = client.GetStream();
                    // SOCKS5 greeting: version 5, one method offered, method 0 (no
                    // authentication); a reply starting with 5 shows a SOCKS5 server is answering,
                    // whichever method it chooses.
                    await stream.WriteAsync(new byte[] { 5, 1, 0 }, timeout.Token);
                    var answer = new byte[2];
                    await stream.ReadExactlyAsync(answer, timeout.Token);
                    if (answer[0] == 5) return;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
                catch (Exception ex) when (ex is SocketException or IOException) { }
                if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new CoreException($"{name} не открыл порт {port}.");
                await Task.Delay(200, token);
            }
        }

        /// <summary>
        /// An IP literal is used without DNS; a host name gives every address DNS returns, which
        /// can be several and of both families.
        /// </summary>
        private static async Task<string[]> AddressesAsync(string host, CancellationToken token)
        {
            if (IPAddress.TryParse(host, out var literal)) return new[] { literal.ToString() };
            return (await Dns.GetHostAddressesAsync(host, token)).Select(a => a.ToString()).ToArray();
        }

        /// <summary>
        /// A sing-box outbound tagged proxy that points at a helper's SOCKS5 port on loopback.
        /// </summary>
        private static object Socks(int port) => new { type = "socks", tag = "proxy", server = "127.0.0.1", server_port = port, version = "5" };

        /// <summary>
        /// Starts the server's helper core and returns sing-box's proxy outbound and the rule that
        /// keeps the helper's own traffic off the tunnel.
        /// </summary>
        private async Task<(object Proxy, object Bypass)> StartHelperAsync(Session session, string folder, CancellationToken token)
        {
            var server = session.Server;
            // Vless, Hysteria 2 and OlcRtc are handled before the host is resolved: the first two
            // need no helper, and OlcRtc's bypass matches by process name instead of address.
            switch (server.Protocol)
            {
                case "Vless":
                    return (VlessOutbound(server), null);
                case "Hysteria 2":
                    // obfs is set only for salamander, otherwise it is null and dropped on
                    // serialization; the TLS server name falls back to the host.
                    return (new
                    {
                        type = "hysteria2", tag = "proxy", server = server.Host, server_port = server.Port, password = server.Password,
                        obfs = server.Obfs == "salamander" ? new { type = "salamander", password = server.ObfsPassword } : null,
                        tls = new { enabled = true, server_name = string.IsNullOrEmpty(server.Sni) ? server.Host : server.Sni, insecure = server.Insecure }
                    }, null);
                case "OlcRtc":
                    File.WriteAllText(Path.Combine(folder, "olcrtc.json"), OlcRtcConfig.Build(server));
                    Start(session, "olcrtc.exe", new[] { "-c", "olcrtc.json" }, OlcRtcConfig.SafeLog, true);
                    await WaitForSocksAsync(session.Helper, "olcrtc", OlcRtcConfig.SocksPort, token);
                    // olcrtc.exe's own connections are matched by process name and sent direct, so
                    // they do not loop into the tunnel.
                    return (Socks(OlcRtcConfig.SocksPort), new { process_name = new[] { "olcrtc.exe" }, outbound = "direct-out" });
            }
            var bypass = await AddressesAsync(server.Host, token);
            var rule = new { ip_cidr = bypass.Select(a => a + (a.Contains(':') ? "/128" : "/32")).ToArray(), outbound = "direct-out" };
            switch (server.Protocol)
            {
                case "CDN":
                    // The helper gets the first resolved address, which the bypass rule also sends
                    // direct.
                    File.WriteAllText(Path.Combine(folder, "xray_config.json"), CdnXrayConfig.Build(server, bypass[0]));
                    Start(session, "xray.exe", new[] { "run", "-c", "xray_config.json" }, line => "[xray] " + LogRedactor.Redact(line), true);
                    await WaitForSocksAsync(session.Helper, "xray", CdnXrayConfig.SocksPort, token);
                    return (Socks(CdnXrayConfig.SocksPort), rule);
                // A naive link with a socks5 scheme needs no helper: sing-box connects to the
                // server itself with Uuid and Password as credentials, and the server's addresses
                // still get the direct rule.
                case "NaiveProxy" when server.RawUri.StartsWith("socks5://", StringComparison.OrdinalIgnoreCase):
                    return (new { type = "socks", tag = "proxy", server = server.Host, server_port = server.Port, version = "5", username = server.Uuid, password = server.Password }, rule);
                case "NaiveProxy":
                {
                    // naive+http links use plain http to the proxy; every other link uses https.
                    var scheme = server.RawUri.StartsWith("naive+http://", StringComparison.OrdinalIgnoreCase) ? "http" : "https";
                    // The user and password are percent-escaped so characters such as ':' or '@'
                    // cannot break the proxy URL.
                    var proxy = $"{scheme}://{Uri.EscapeDataString(server.Uuid)}:{Uri.EscapeDataString(server.Password)}@{server.Host}:{server.Port}";
                    // naive listens for SOCKS on NaivePort and forwards through the built proxy
                    // URL.
                    File.WriteAllText(Path.Combine(folder, "naive.json"), JsonSerializer.Serialize(new { listen = $"socks://127.0.0.1:{NaivePort}", proxy }));
                    Start(session, "naive.exe", new[] { "naive.json" }, line => "[naive] " + LogRedactor.Redact(line), true);
                    await WaitForSocksAsync(session.Helper, "naive", NaivePort, token);
                    return (Socks(NaivePort), rule);
                }
                case "TrustTunnel":
                    // Returns only once the TrustTunnel client, stored as Helper, answers on its
                    // SOCKS port.
                    await StartTrustTunnelAsync(session, folder, bypass[0], token);
                    return (Socks(TrustTunnelPort), rule);
                case "AmneziaWG":
                    // The first resolved address becomes the peer endpoint in the generated file.
                    File.WriteAllText(Path.Combine(folder, "wireproxy.conf"), AmneziaWgConfig(server, bypass[0]));
                    Start(session, "awgproxy.exe", new[] { "-c", "wireproxy.conf" }, line => "[awgproxy] " + LogRedactor.Redact(line), true);
                    await WaitForSocksAsync(session.Helper, "awgproxy", AmneziaWgPort, token);
                    return (Socks(AmneziaWgPort), rule);
                // Throws InvalidOperationException, which ConnectAsync records as VPN_ERROR.
                default:
                    throw new InvalidOperationException("Неподдерживаемый протокол: " + server.Protocol);
            }
        }

        /// <summary>
        /// Builds the vless outbound; Security and Transport are compared lower-cased, and an
        /// unlisted value leaves out TLS or the transport, as null members are dropped when
        /// BuildConfig serializes.
        /// </summary>
        private static object VlessOutbound(VpnServer server)
        {
            var security = server.Security.ToLowerInvariant();
            var path = server.Path;
            // ws sends Sni as the Host header when it is set, grpc uses the path as the service
            // name, and http and h2 share one type.
            object transport = server.Transport.ToLowerInvariant() switch
            {
                "ws" => new { type = "ws", path, headers = string.IsNullOrEmpty(server.Sni) ? null : new { Host = server.Sni } },
                "grpc" => new { type = "grpc", service_name = path },
                "http" or "h2" => new { type = "http", path },
                "httpupgrade" => new { type = "httpupgrade", path },
                _ => null
            };
            return new
            {
                type = "vless", tag = "proxy", server = server.Host, server_port = server.Port, uuid = server.Uuid,
                flow = string.IsNullOrEmpty(server.Flow) ? null : server.Flow,
                tls = security is "tls" or "reality" ? new
                {
                    enabled = true,
                    server_name = string.IsNullOrEmpty(server.Sni) ? server.Host : server.Sni,
                    insecure = server.Insecure,
                    utls = new { enabled = true, fingerprint = server.Fingerprint },
                    reality = security == "reality" ? new { enabled = true, public_key = server.PublicKey, short_id = server.ShortId } : null
                } : null,
                transport
            };
        }

        /// <summary>
        /// tt_config writes the settings, which are then patched as DebugPage's TrustTunnel test
        /// does: the TUN listener replaced by SOCKS on 29811, protocol, SNI and certificate from the
        /// link.
        /// </summary>
        private async Task StartTrustTunnelAsync(Session session, string folder, string address, CancellationToken token)
        {
            // tt_config writes the settings and is awaited, then the file is patched and the
            // client is started on it.
            var server = session.Server;
            var settings = Path.Combine(folder, "trusttunnel.toml");
            // Deleting first means the existence check after tt_config passes only for a file
            // written in this run.
            File.Delete(settings);
            // tt_config runs as session.Helper and is replaced there by the client started below,
            // so DisconnectAsync stops whichever is current; it gets the first resolved address
            // with the server's port, and the host as name.
            Start(session, "tt_config.exe", new[] { "-m", "non-interactive", "-a", address + ":" + server.Port, "-n", server.Host, "-c", server.Uuid + ":" + server.Password, "--settings", settings },
                line => "[tt_config] " + LogRedactor.Redact(line), true);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // tt_config gets 15 s; that expiry becomes a CoreException, while the caller's
                // cancellation stays a cancellation.
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                try { await session.Helper.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new CoreException("tt_config не завершился."); }
            }
            // A non-zero exit code or a missing settings file fails the connect as a core error.
            if (session.Helper.ExitCode != 0 || !File.Exists(settings)) throw new CoreException($"tt_config завершился с кодом {session.Helper.ExitCode} без файла настроек.");
            var lines = File.ReadAllLines(settings).ToList();
            // Everything from the [listener.tun] header to the end of the file is removed and a
            // SOCKS listener on TrustTunnelPort is appended; without that header the SOCKS section
            // is simply appended.
            int tun = lines.FindIndex(l => l.Trim().Equals("[listener.tun]", StringComparison.OrdinalIgnoreCase));
            if (tun != -1) lines.RemoveRange(tun, lines.Count - tun);
            lines.Add("[listener.socks]");
            lines.Add($"address = \"127.0.0.1:{TrustTunnelPort}\"");
            // Keys are matched by line prefix in any section: upstream_protocol is always
            // replaced, custom_sni and certificate only when the link has a value, and
            // skip_verification is true exactly when there is no certificate.
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("upstream_protocol", StringComparison.OrdinalIgnoreCase)) lines[i] = "upstream_protocol = \"" + server.UpstreamProtocol + "\"";
                else if (line.StartsWith("custom_sni", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(server.Sni)) lines[i] = "custom_sni = \"" + server.Sni + "\"";
                else if (line.StartsWith("certificate", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(server.Certificate))
                    lines[i] = "certificate = \"" + TrustTunnelCertificates.EndpointTrust(server.Certificate, null).Replace("\n", "\\n") + "\"";
                else if (line.StartsWith("skip_verification", StringComparison.OrdinalIgnoreCase))
                    lines[i] = "skip_verification = " + (string.IsNullOrEmpty(server.Certificate) ? "true" : "false");
            }
            File.WriteAllLines(settings, lines);
            // Started from the Core working directory, so the relative name finds the patched
            // file.
            Start(session, "trusttunnel_client.exe", new[] { "-c", "trusttunnel.toml" }, line => "[trusttunnel] " + LogRedactor.Redact(line), true);
            await WaitForSocksAsync(session.Helper, "trusttunnel_client", TrustTunnelPort, token);
        }

        /// <summary>
        /// The wireproxy-style file DebugPage's AmneziaWG test writes, from the link's config.
        /// </summary>
        private static string AmneziaWgConfig(VpnServer server, string address)
        {
            // The payload is the text after '?', or after "://" when there is no '?', with any '#'
            // fragment cut off; it is decoded to JSON and SubParser picks the active config
            // element.
            var link = server.RawUri;
            var payload = link.Contains('?') ? link[(link.IndexOf('?') + 1)..] : link[(link.IndexOf("://", StringComparison.Ordinal) + 3)..];
            if (payload.Contains('#')) payload = payload[..payload.IndexOf('#')];
            using var document = JsonDocument.Parse(SubParser.DecodeAmneziaWgJson(payload));
            using var active = SubParser.GetActiveAmneziaElement(document, out var config);
            // Returns the first name present, strings as they are and other JSON values as their
            // text, and "" when none is present, so optional lines are skipped.
            string Value(params string[] names)
            {
                foreach (var name in names)
                    if (config.TryGetProperty(name, out var value)) return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString();
                return "";
            }
            // Jc to S4 keep the part before a '-', as DebugPage's CleanDiagAwgVal does.
            string Clean(string value) => value.Split('-')[0].Trim();
            var clientIp = Value("client_ip", "address");
            var text = new StringBuilder();
            text.AppendLine("[Interface]");
            text.AppendLine($"PrivateKey = {Value("client_priv_key", "private_key")}");
            text.AppendLine($"Address = {(clientIp.Contains('/') ? clientIp : clientIp + "/32")}");
            // Each key is written only when non-empty after cleaning; for example a value of
            // "5-10" is written as 5.
            foreach (var key in new[] { "Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4" })
                if (Clean(Value(key, key.ToLowerInvariant())) is { Length: > 0 } v) text.AppendLine($"{key} = {v}");
            foreach (var key in new[] { "H1", "H2", "H3", "H4" })
                if (Value(key, key.ToLowerInvariant()).Trim() is { Length: > 0 } v) text.AppendLine($"{key} = {v}");
            // Only I1 is written in quotes; the other values are written bare.
            if (Value("I1", "i1") is { Length: > 0 } i1) text.AppendLine($"I1 = \"{i1}\"");
            text.AppendLine();
            text.AppendLine("[Peer]");
            text.AppendLine($"PublicKey = {Value("server_pub_key", "public_key")}");
            if (Value("psk_key", "preshared_key") is { Length: > 0 } psk) text.AppendLine($"PresharedKey = {psk}");
            text.AppendLine($"Endpoint = {address}:{server.Port}");
            // All IPv4 traffic goes to the peer, and the [Socks5] section below makes the helper
            // listen on AmneziaWgPort on loopback.
            text.AppendLine("AllowedIPs = 0.0.0.0/0");
            text.AppendLine("PersistentKeepalive = 25");
            text.AppendLine();
            text.AppendLine("[Socks5]");
            text.AppendLine($"BindAddress = 127.0.0.1:{AmneziaWgPort}");
            return text.ToString();
        }

        /// <summary>
        /// sing-box's config. The tags are the names RouteCapture and SplitRoutingPolicy expect:
        /// inbounds tun-in and socks-in, outbounds proxy and direct-out, DNS servers dns-proxy and
        /// dns-direct.
        /// </summary>
        internal static string BuildConfig(object proxy, object bypass, bool split, string mode, IEnumerable<string> apps, bool manageDns, string dnsFilter)
        {
            // socks-in carries the app's own probe, so it always takes the tunnel.
            var rules = new List<object> { new { inbound = new[] { "socks-in" }, outbound = "proxy" } };
            // With manageDns, port 53 traffic goes to the dns outbound so the DNS section answers
            // it.
            if (manageDns) rules.Add(new { port = 53, outbound = "dns-out" });
            // Null for Vless and Hysteria 2, which get no address bypass.
            if (bypass != null) rules.Add(bypass);
            rules.Add(RuBypassPolicy.RouteRule());
            // Rules are added in a fixed order that sing-box checks top to bottom: socks-in, DNS,
            // server bypass, the RU bypass, then split tunnelling; unmatched traffic takes the
            // final proxy.
            rules.AddRange(SplitRoutingPolicy.Rules(split, mode, apps));
            // dns-proxy uses the filter's URL when there is one, else a default DoH address, is
            // itself resolved through dns-direct and sent through proxy; final picks dns-proxy
            // only with manageDns.
            var config = new
            {
                log = new { level = "info", timestamp = true },
                dns = new
                {
                    servers = new object[]
                    {
                        new { tag = "dns-proxy", address = dnsFilter ?? "https://cloudflare-dns.com/dns-query", address_resolver = "dns-direct", detour = "proxy" },
                        new { tag = "dns-direct", address = "local", detour = "direct-out" }
                    },
                    rules = new[] { RuBypassPolicy.DnsRule(manageDns) },
                    final = manageDns ? "dns-proxy" : "dns-direct"
                },
                inbounds = new object[]
                {
                    new { type = "tun", tag = "tun-in", interface_name = "FenteTo", address = new[] { "172.19.0.1/30" }, mtu = 9000, auto_route = true, strict_route = true, stack = "mixed", sniff = true },
                    new { type = "socks", tag = "socks-in", listen = "127.0.0.1", listen_port = SocksPort, sniff = true }
                },
                outbounds = new object[]
                {
                    proxy,
                    new { type = "direct", tag = "direct-out" },
                    new { type = "dns", tag = "dns-out" },
                    new { type = "block", tag = "block-out" }
                },
                route = new { rules, final = "proxy", auto_detect_interface = true, find_process = true },
                experimental = new { clash_api = new { external_controller = ClashApi } }
            };
            // Null members are skipped on write, which is how optional parts such as obfs, tls,
            // transport, flow and ws headers drop out of the file instead of appearing as null.
            return JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
        }
    }
}
