using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PeldaRel.Services
{
    // Placeholder until the VPN engine lands: always disconnected, connecting throws.
    public class VpnManager
    {
        public static VpnManager Instance { get; } = new();
        public static List<string> CoreLogs { get; } = new();
        public static event EventHandler CoreLogsUpdated;

        public event EventHandler<ConnectionState> StateChanged;
        public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
        public VpnServer CurrentServer { get; private set; }
        public DateTime ConnectionStartTime { get; private set; } = DateTime.MinValue;

        public static void KillOrphanedCores()
        {
        }

        public Task<bool> ConnectAsync(VpnServer server, bool splitTunnelingEnabled, string splitTunnelingMode, List<string> splitTunnelingApps, bool manageDns) => throw new NotImplementedException();

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<int?> MeasureTunnelLatencyAsync(CancellationToken token) => Task.FromResult<int?>(null);
    }
}
