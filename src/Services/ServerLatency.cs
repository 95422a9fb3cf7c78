/*
 * Estimates TCP connect latency for a server and turns latency values into display text.
 * MeasureTcpAsync returns a median in milliseconds, or a negative code that TcpText renders: -2
 * for protocols without a TCP probe and -3 for no answer, while -1 shows the in-progress text.
 */
namespace PeldaRel.Services;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

public static class ServerLatency
{
    /// <summary>
    /// Only these protocols are probed; TrustTunnel qualifies unless its upstream is HTTP/3, which
    /// runs over UDP.
    /// </summary>
    public static bool SupportsTcp(VpnServer server) => server.Protocol.ToLowerInvariant() switch
    {
        "vless" or "naiveproxy" or "cdn" => true,
        "trusttunnel" => !string.Equals(server.UpstreamProtocol, "http3", StringComparison.OrdinalIgnoreCase),
        _ => false
    };

    public static string TcpText(int milliseconds) => milliseconds switch
    {
        < -2 => "TCP: нет ответа",
        -2 => "Пинг после подключения",
        -1 => "Измеряется…",
        _ => $"TCP: {milliseconds} мс"
    };

    public static string TunnelText(int milliseconds) => milliseconds >= 0
        ? $"Туннель HTTPS: {milliseconds} мс"
        : "Туннель HTTPS: нет ответа";

    public static async Task<int> MeasureTcpAsync(VpnServer server, CancellationToken cancellation = default)
    {
        if (!SupportsTcp(server)) return -2;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // One 8-second budget covers DNS and every attempt: at most 2 addresses with 3 tries
            // each, and each try is capped at 1200 ms.
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            var addresses = await Dns.GetHostAddressesAsync(server.Host, deadline.Token);
            foreach (var address in addresses.Take(2))
            {
                var samples = new List<int>();
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                    timeout.CancelAfter(1200);
                    using var socket = new TcpClient(address.AddressFamily);
                    var watch = Stopwatch.StartNew();
                    // The result is floored at 1, so a sub-millisecond connect still counts as a
                    // success.
                    try { await socket.ConnectAsync(address, server.Port, timeout.Token); samples.Add((int)Math.Max(1, watch.ElapsedMilliseconds)); }
                    catch (SocketException) { /* try the next address/sample */ }
                    catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { /* socket attempt timed out */ }
                }
                // Takes the median of the sorted samples, so [12,15,30] gives 15, and two samples
                // give the higher one; the second address is tried only if the first gave nothing.
                if (samples.Count > 0) { samples.Sort(); return samples[samples.Count / 2]; }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch { }
        return -3;
    }
}
