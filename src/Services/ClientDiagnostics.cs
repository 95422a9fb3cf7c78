/*
 * Collects diagnostic events for the current account and uploads them in batches. Record and its
 * helpers tag each event with a hash of the access token and push it into a bounded channel. A
 * background reader moves each event into that account's queue, and for network, VPN and list
 * failures it schedules a flush 30 seconds later. FlushAsync fetches the server's diagnostics
 * config, confirms the account and sends up to four report batches, stopping if the token changes.
 * A second loop flushes every five minutes, and SessionChanged triggers an immediate flush.
 */
using System;
using System.IO;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace PeldaRel.Services
{
    public sealed class ClientDiagnostics
    {
        private readonly FenteToClient _client;
        private readonly DiagnosticAccounts _accounts;
        /// <summary>
        /// Allows one FlushAsync at a time; a concurrent call returns immediately instead of
        /// waiting.
        /// </summary>
        private readonly SemaphoreSlim _flush = new(1, 1);
        /// <summary>
        /// Holds at most 64 pending events; when full, the oldest event is dropped, so writers
        /// never block. Only the loop started in the constructor reads from it.
        /// </summary>
        private readonly Channel<(string Hash, DiagnosticEvent Event)> _events =
            Channel.CreateBounded<(string, DiagnosticEvent)>(new BoundedChannelOptions(64)
            { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        /// <summary>
        /// The owner that already got an APP_START event in this process; a new one is recorded
        /// only when the confirmed owner changes.
        /// </summary>
        private string _startedOwner = "";
        /// <summary>
        /// Set to 1 while a delayed urgent flush is pending, so a burst of urgent events schedules
        /// only one flush.
        /// </summary>
        private int _urgentScheduled;

        /// <summary>
        /// False when the current token resolves to no known account; otherwise it is whatever that
        /// account's queue reports.
        /// </summary>
        public bool Active
        {
            get
            {
                var target = _accounts.Resolve(_client.AccessToken);
                return target?.Queue.Enabled(target.Owner) ?? false;
            }
        }

        public ClientDiagnostics(FenteToClient client)
        {
            _client = client;
            // Account data is kept in a diagnostics folder under the local application data
            // directory.
            _accounts = new DiagnosticAccounts(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenteTo", "diagnostics"), null);
            // Runs for the lifetime of the object. Events whose hash resolves to no account are
            // dropped, and each item's exceptions are swallowed so the loop keeps running.
            _ = Task.Run(async () =>
            {
                await foreach (var item in _events.Reader.ReadAllAsync())
                {
                    try
                    {
                        var target = _accounts.ResolveHash(item.Hash);
                        if (target == null) continue;
                        target.Queue.Record(target.Owner, item.Event);
                        // Only connection, VPN and list failure codes count as urgent.
                        var urgent = item.Event.code switch
                        {
                            DiagnosticCode.API_NETWORK or DiagnosticCode.API_TIMEOUT
                            or DiagnosticCode.API_DNS or DiagnosticCode.API_CONNECT
                            or DiagnosticCode.API_TLS or DiagnosticCode.VPN_ERROR
                            or DiagnosticCode.VPN_ERROR_CORE_START or DiagnosticCode.VPN_ERROR_TUNNEL
                            or DiagnosticCode.LIST_FAILED or DiagnosticCode.LIST_SOURCE_FAILED => true,
                            _ => false,
                        };
                        if (urgent)
                        {
                            target.Queue.RequestUrgent(target.Owner);
                            // Only the event that flips the flag from 0 to 1 schedules a flush.
                            // The finally block resets it, so the next urgent event after that
                            // flush can schedule another.
                            if (Interlocked.CompareExchange(ref _urgentScheduled, 1, 0) == 0)
                            {
                                _ = Task.Run(async () =>
                                {
                                    try { await Task.Delay(TimeSpan.FromSeconds(30)); await FlushAsync(false); }
                                    catch { }
                                    finally { Interlocked.Exchange(ref _urgentScheduled, 0); }
                                });
                            }
                        }
                    }
                    catch { }
                }
            });
            // The first pass uses refreshDisabled=true and later passes use false, with five
            // minutes between passes; failures are ignored.
            _ = Task.Run(async () =>
            {
                var refreshDisabled = true;
                while (true)
                {
                    try { await FlushAsync(refreshDisabled); } catch { }
                    refreshDisabled = false;
                    await Task.Delay(TimeSpan.FromMinutes(5));
                }
            });
        }

        /// <summary>
        /// Fire-and-forget flush with refreshDisabled=true; it is skipped if a flush is already
        /// running.
        /// </summary>
        public void SessionChanged() => _ = Task.Run(() => FlushAsync(true));

        public async Task FlushAsync(bool refreshDisabled = false)
        {
            // Non-blocking acquire: a call made while another flush runs does nothing.
            if (!await _flush.WaitAsync(0)) return;
            // The token is captured once, and every later reply is dropped if _client.AccessToken
            // has changed, so nothing is sent or acknowledged under a different session.
            var acceptedToken = _client.AccessToken;
            DiagnosticAccounts.Bound? acceptedOwner = null;
            bool drained = false;
            try
            {
                if (string.IsNullOrEmpty(acceptedToken)) return;
                var knownAccount = _accounts.Resolve(acceptedToken);
                // A known account's queue decides whether to try now; an unknown token still
                // fetches the config so it can be confirmed.
                if (knownAccount != null && !knownAccount.Queue.ShouldAttempt(knownAccount.Owner, refreshDisabled)) return;
                // Once acceptedOwner is set, the finally block calls Finish even on an early
                // return.
                acceptedOwner = knownAccount;
                var (statusCode, body) = await _client.DiagnosticRequestAsync(acceptedToken,
                    "/api/diagnostics/config", null);
                if (_client.AccessToken != acceptedToken || statusCode != 200) return;
                var config = System.Text.Json.JsonSerializer.Deserialize<DiagnosticConfig>(body);
                if (config == null) return;
                _client.RouteDiagnostics.Configure(acceptedToken, config);
                // When diagnostics are disabled, only an already known queue is reconfigured, the
                // run counts as drained, and Confirm is skipped.
                if (!config.enabled) { knownAccount?.Queue.Configure(knownAccount.Owner, config); drained=true; return; }
                acceptedOwner = _accounts.Confirm(acceptedToken, config.account_key);
                if (acceptedOwner == null) return;
                var queue = acceptedOwner.Queue;
                var owner = acceptedOwner.Owner;
                // For a newly confirmed account the ShouldAttempt check happens here; clearing
                // acceptedOwner skips Finish for this run.
                if (knownAccount == null && !queue.ShouldAttempt(owner, refreshDisabled)) { acceptedOwner=null; return; }
                // If Configure returns false, the run ends as drained without sending anything.
                if (!queue.Configure(owner, config)) { drained=true; return; }
                if (_startedOwner != owner)
                {
                    queue.Record(owner, new DiagnosticEvent(DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        DiagnosticCode.APP_START, DiagnosticProtocol.UNKNOWN, DiagnosticLocation.UNKNOWN,
                        DiagnosticOperation.none, 0, 0));
                    _startedOwner = owner;
                }

                // At most four batches per flush, and a null batch means nothing is left.
                // Acknowledge runs only for an accepted reply whose report_id matches the batch
                // sent.
                for (int batch = 0; batch < 4; batch++)
                {
                    var report = queue.Batch(owner, UpdateService.CurrentVersion, Environment.OSVersion.Version.Major);
                    if (report == null) break;
                    (statusCode, body) = await _client.DiagnosticRequestAsync(acceptedToken,
                        "/api/diagnostics/reports", System.Text.Json.JsonSerializer.Serialize(report));
                    if (_client.AccessToken != acceptedToken) return;
                    // 429 and 507 end the run as drained; any other non-200 reply leaves drained
                    // false.
                    if (statusCode is 429 or 507) { drained=true; return; }
                    if (statusCode != 200) return;
                    var ack = System.Text.Json.JsonSerializer.Deserialize<DiagnosticAck>(body);
                    if (ack == null || !ack.accepted || ack.report_id != report.report_id) return;
                    queue.Acknowledge(owner, ack.report_id);
                }
                // Reached after four acknowledged batches or an empty queue.
                drained=true;
            }
            catch { }
            finally { try { acceptedOwner?.Queue.Finish(acceptedOwner.Owner, drained); } finally { _flush.Release(); } }
        }
        /// <summary>
        /// The protocol is matched case-insensitively. The location is parsed from the upper-cased
        /// country code: "DE" becomes a location only if the enum has such a member, otherwise
        /// UNKNOWN. The event carries recovery reason CORE_EXITED, the failing component and its
        /// exit code.
        /// </summary>
        internal void RecordCoreExit(VpnServer server, ProcessFailure failure)
        {
            var protocol = (server?.Protocol ?? "").ToLowerInvariant() switch
            { "vless" => DiagnosticProtocol.VLESS, "trusttunnel" => DiagnosticProtocol.TRUSTTUNNEL,
              "amneziawg" => DiagnosticProtocol.AWG, "naiveproxy" => DiagnosticProtocol.NAIVE,
              "olcrtc" => DiagnosticProtocol.OLCRTC, "cdn" => DiagnosticProtocol.CDN,
              _ => DiagnosticProtocol.UNKNOWN };
            var country = server == null ? "" : LocationNames.CountryCode(server.Name, server.Host).ToUpperInvariant();
            Record(DiagnosticCode.VPN_ERROR, protocol,
                System.Enum.TryParse<DiagnosticLocation>(country, out var location) ? location : DiagnosticLocation.UNKNOWN,
                DiagnosticOperation.none, 0, 0, null, null, null, null, "CORE_EXITED", null, null,
                failure.Component, DiagnosticProcessState.EXITED, failure.ExitCode);
        }
        /// <summary>
        /// Uses the same protocol and location mapping as RecordCoreExit but fills no other
        /// optional fields.
        /// </summary>
        public void RecordServer(DiagnosticCode code, VpnServer server)
        {
            var protocol = (server?.Protocol ?? "").ToLowerInvariant() switch
            { "vless" => DiagnosticProtocol.VLESS, "naiveproxy" => DiagnosticProtocol.NAIVE,
              "trusttunnel" => DiagnosticProtocol.TRUSTTUNNEL, "amneziawg" => DiagnosticProtocol.AWG,
              "olcrtc" => DiagnosticProtocol.OLCRTC, "cdn" => DiagnosticProtocol.CDN,
              _ => DiagnosticProtocol.UNKNOWN };
            var country = server == null ? "" : LocationNames.CountryCode(server.Name, server.Host).ToUpperInvariant();
            Record(code, protocol, System.Enum.TryParse<DiagnosticLocation>(country, out var location) ? location : DiagnosticLocation.UNKNOWN);
        }
        public void Record(DiagnosticCode code, DiagnosticProtocol protocol = DiagnosticProtocol.UNKNOWN,
            DiagnosticLocation location = DiagnosticLocation.UNKNOWN, DiagnosticOperation operation = DiagnosticOperation.none,
            int status = 0, long duration = 0, string? token = null, int? count = null, int? previousCount = null,
            DiagnosticListFailure? failure = null, string? recoveryReason = null, string? probe = null,
            string? probeResult = null, DiagnosticComponent? component = null,
            DiagnosticProcessState? processState = null, int? exitCode = null)
        {
            // The token is hashed when the event is recorded, so the event stays with the session
            // active now even if the token changes before the reader handles it.
            var hash = DiagnosticQueue.Owner(token ?? _client.AccessToken);
            // Clamps status to 0–599, duration to 0–86400000 and counts to 0–10000 (status 700
            // becomes 599). A recoveryReason other than the three listed values is stored as null.
            _events.Writer.TryWrite((hash, new DiagnosticEvent(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), code,
                protocol, location, operation, Math.Clamp(status, 0, 599), Math.Clamp(duration, 0, 86400000),
                count.HasValue ? Math.Clamp(count.Value, 0, 10000) : null,
                previousCount.HasValue ? Math.Clamp(previousCount.Value, 0, 10000) : null,
                failure, recoveryReason is "PROBE_FAILED" or "CORE_EXITED" or "OFFLINE" ? recoveryReason : null,
                probe, probeResult, component, processState, exitCode)));
        }
    }
}
