/*
 * Shows the account's server list, lets the user filter it by protocol, measures TCP latency for
 * the visible entries and switches the selected server. On load, a cached list from the app is
 * shown at once and then refreshed from the profile's subscription URLs and link lists. A fresh
 * list goes through ServerListRefresh, which gets a generation number and the access token
 * captured at the start of the load, before it replaces _allServers and the cache.
 * UpdateFilteredList rebuilds the displayed view models from _allServers and then starts a ping
 * pass. Only one ping pass stays active, because each new pass cancels the previous one.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PeldaRel.Services;

namespace PeldaRel.Views
{
    public sealed partial class ServersPage : Page
    {
        private readonly FenteToClient _apiClient;
        /// <summary>
        /// Set by Loaded and cleared by Unloaded; async continuations check it so they don't touch
        /// the list or UI after the page has left.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Complete list from the last applied load. _filteredServers holds only the subset shown
        /// for the active protocol filter.
        /// </summary>
        private readonly List<VpnServer> _allServers = new();
        private readonly ObservableCollection<VpnServerViewModel> _filteredServers = new();
        /// <summary>
        /// Holds the Tag string of the chosen filter button; "All" disables protocol filtering.
        /// </summary>
        private string _activeFilter = "All";
        /// <summary>
        /// Cancellation source of the ping pass now running, or null when none is active.
        /// </summary>
        private CancellationTokenSource? _pingCancel;
        private readonly Random _random = new Random();
        private readonly Dictionary<string, int> _pingCache = new();
        private readonly ServerListRefresh _refresh = new();

        public ServersPage()
        {
            InitializeComponent();
            _apiClient = ((App)Application.Current).ApiClient;
            // Bound once; later updates mutate this collection rather than replacing it, so the
            // ListView follows changes.
            ServersListView.ItemsSource = _filteredServers;
            Loaded += ServersPage_Loaded;
            // Leaving the page clears _loaded, calls Begin on the refresh tracker and stops any
            // running ping pass, so late results from either are not applied.
            Unloaded += (_, _) => { _loaded = false; _refresh.Begin(); _pingCancel?.Cancel(); };
        }

        private async void ServersPage_Loaded(object sender, RoutedEventArgs e)
        {
            _loaded = true;
            var app = (App)Application.Current;
            // With no cached list, the page waits on a full load. Otherwise it renders the cache
            // first and then refreshes in the background of the same handler.
            if (app.CachedServers == null || app.CachedServers.Count == 0)
            {
                await LoadServersAsync();
            }
            else
            {
                _allServers.Clear();
                _allServers.AddRange(app.CachedServers);
                _apiClient.Diagnostics.Record(DiagnosticCode.LIST_CACHE, operation: DiagnosticOperation.locations, count: _allServers.Count);
                UpdateFilteredList();
                await LoadServersAsync();
            }
        }

        private async Task LoadServersAsync()
        {
            var diagnosticSession = _apiClient.AccessToken;
            var generation = _refresh.Begin();
            var candidate = new List<VpnServer>();
            var previousCount = _allServers.Count;
            _apiClient.Diagnostics.Record(DiagnosticCode.LIST_REFRESH, operation: DiagnosticOperation.locations, token: diagnosticSession, previousCount: previousCount);
            LoadingStackPanel.Visibility = Visibility.Visible;
            EmptyStackPanel.Visibility = Visibility.Collapsed;
            // An existing list stays visible while reloading; the list view is hidden only when
            // there is nothing to show yet.
            ServersListView.Visibility = _allServers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            try
            {
                var profile = await _apiClient.GetProfileAsync();
                if (!string.IsNullOrEmpty(profile.VlessSubUrl))
                {
                    // Deduplicated by ConnectionKey, with the first occurrence winning. Sources
                    // are read in this order: VLESS subscription, panel subscription, then each
                    // link list. For example, a server returned by both subscriptions is kept from
                    // the VLESS one.
                    foreach (var s in await SubParser.FetchServersAsync(profile.VlessSubUrl))
                        if (!candidate.Any(x => x.ConnectionKey == s.ConnectionKey)) candidate.Add(s);
                }
                if (!string.IsNullOrEmpty(profile.PanelSubUrl))
                {
                    foreach (var s in await SubParser.FetchServersAsync(profile.PanelSubUrl))
                        if (!candidate.Any(x => x.ConnectionKey == s.ConnectionKey)) candidate.Add(s);
                }
                if (profile.Links != null)
                {
                    if (profile.Links.OlcRtcLinks != null)
                    {
                        foreach (var link in profile.Links.OlcRtcLinks)
                        {
                            // ParseUri may return null for a link it can't parse; such links are
                            // skipped.
                            var s = SubParser.ParseUri(link);
                            if (s != null && !candidate.Any(x => x.ConnectionKey == s.ConnectionKey)) candidate.Add(s);
                        }
                    }
                    if (profile.Links.NaiveLinks != null)
                    {
                        foreach (var link in profile.Links.NaiveLinks)
                        {
                            var s = SubParser.ParseUri(link);
                            if (s != null && !candidate.Any(x => x.ConnectionKey == s.ConnectionKey)) candidate.Add(s);
                        }
                    }
                    if (profile.Links.TtLinks != null)
                    {
                        foreach (var link in profile.Links.TtLinks)
                        {
                            var s = SubParser.ParseUri(link);
                            if (s != null && !candidate.Any(x => x.ConnectionKey == s.ConnectionKey)) candidate.Add(s);
                        }
                    }
                    if (profile.Links.AwgLinks != null)
                    {
                        foreach (var link in profile.Links.AwgLinks)
                        {
                            var s = SubParser.ParseUri(link);
                            if (s != null && !candidate.Any(x => x.ConnectionKey == s.ConnectionKey)) candidate.Add(s);
                        }
                    }
                }

                var app = (App)Application.Current;
                // The replacement runs only inside Apply's callback, and only while the page is
                // loaded. It saves the cache and swaps _allServers together. If Apply returns
                // false, the method returns and the current list is left untouched.
                if (!_loaded || !_refresh.Apply(generation, diagnosticSession, _apiClient.AccessToken, candidate, freshList =>
                {
                    app.SaveCachedServers(freshList);
                    _allServers.Clear();
                    _allServers.AddRange(freshList);
                }))
                    return;

                _apiClient.Diagnostics.Record(DiagnosticCode.LIST_APPLIED, operation: DiagnosticOperation.locations, token: diagnosticSession, count: _allServers.Count, previousCount: previousCount);

                // Reconcile the saved selection against the fresh list; if the
                // server was renamed/removed, fall back to the only one left in its location.
                var selected = app.SelectedServer;
                if (selected != null)
                {
                    // Matching by ConnectionKey keeps the selection. Otherwise the location
                    // fallback applies only when exactly one server shares the LocationKey. With
                    // two servers in that location, null is saved.
                    var same = _allServers.FirstOrDefault(s => s.ConnectionKey == selected.ConnectionKey);
                    var fallback = _allServers.Where(s => s.LocationKey == selected.LocationKey).ToList();
                    app.SaveSelectedServer(same ?? (fallback.Count == 1 ? fallback[0] : null));
                }
            }
            catch (Exception ex)
            {
                // A failed load keeps the previous list and only records why it failed. Switch
                // arms are tried top to bottom, so the network classifications take precedence
                // over the InvalidDataException and HTTP-status cases.
                _apiClient.Diagnostics.Record(DiagnosticCode.LIST_FAILED, operation: DiagnosticOperation.locations, token: diagnosticSession, count: _allServers.Count, previousCount: previousCount, failure: ex switch
                {
                    {} when DiagnosticFailure.Api(ex) == DiagnosticCode.API_DNS => DiagnosticListFailure.DNS,
                    {} when DiagnosticFailure.Api(ex) == DiagnosticCode.API_CONNECT => DiagnosticListFailure.CONNECT,
                    {} when DiagnosticFailure.Api(ex) == DiagnosticCode.API_TLS => DiagnosticListFailure.TLS,
                    {} when DiagnosticFailure.Api(ex) == DiagnosticCode.API_TIMEOUT => DiagnosticListFailure.TIMEOUT,
                    InvalidDataException => DiagnosticListFailure.EMPTY,
                    HttpRequestException { StatusCode: not null } => DiagnosticListFailure.HTTP,
                    _ => DiagnosticListFailure.OTHER,
                });
            }
            finally
            {
                // Runs after both success and failure, but only for the load that is still
                // current. This keeps an outdated load from hiding the spinner or redrawing over a
                // newer one.
                if (_loaded && _refresh.IsCurrent(generation, diagnosticSession, _apiClient.AccessToken))
                {
                    LoadingStackPanel.Visibility = Visibility.Collapsed;
                    UpdateFilteredList();
                }
            }
        }

        private void UpdateFilteredList()
        {
            // Rebuilt from scratch each time: every view model starts with ping -1, which is the
            // not-yet-measured placeholder.
            _filteredServers.Clear();
            var selected = ((App)Application.Current).SelectedServer;

            IEnumerable<VpnServer> filtered = _allServers;
            if (_activeFilter != "All")
                filtered = filtered.Where(s => s.Protocol.Equals(_activeFilter, StringComparison.OrdinalIgnoreCase));

            foreach (var server in filtered)
            {
                var isSelected = selected != null && selected.ConnectionKey == server.ConnectionKey;
                _filteredServers.Add(new VpnServerViewModel(server, isSelected, -1));
            }

            if (_filteredServers.Count == 0)
            {
                EmptyStackPanel.Visibility = Visibility.Visible;
                ServersListView.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyStackPanel.Visibility = Visibility.Collapsed;
                ServersListView.Visibility = Visibility.Visible;
                // Fire-and-forget: each non-empty rebuild starts a new latency pass, which cancels
                // the previous one.
                _ = MeasurePingsAsync();
            }
        }

        /// <summary>
        /// Bounded-concurrency TCP latency probe over every displayed server
        /// (up to 6 in flight). A new pass cancels its predecessor, so rapid
        /// taps can't stack probe storms or leave placeholders stranded.
        /// </summary>
        private async Task MeasurePingsAsync()
        {
            if (!_loaded) return;
            _pingCancel?.Cancel();
            using var cancellation = new CancellationTokenSource();
            _pingCancel = cancellation;
            var cancellationToken = cancellation.Token;
            // Snapshot taken, because the observable collection can be cleared and refilled while
            // probes are still running.
            var targets = _filteredServers.ToList();
            try
            {
                // Limits concurrent probes to 6. With 10 servers, 6 probe at once and the other 4
                // wait in WaitAsync until a slot is released.
                using var semaphore = new SemaphoreSlim(6);
                await Task.WhenAll(targets.Select(async vm =>
                {
                    // When the pass is cancelled, waiting tasks throw OperationCanceledException.
                    // Task.WhenAll propagates it to the catch below, which ends the pass quietly.
                    await semaphore.WaitAsync(cancellationToken);
                    try
                    {
                        var ping = await ServerLatency.MeasureTcpAsync(vm.Server, cancellationToken);
                        // Results are posted to the UI thread and checked there again, so a probe
                        // finishing after cancellation or unload can't overwrite the newer pass's
                        // values.
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            if (!cancellationToken.IsCancellationRequested && _loaded)
                                vm.Ping = ping;
                        });
                    }
                    finally { semaphore.Release(); }
                }));
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Cleared only if no newer pass has already replaced it, so the newer pass can
                // still be cancelled later.
                if (ReferenceEquals(_pingCancel, cancellation))
                    _pingCancel = null;
            }
        }

        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string tag)
            {
                _activeFilter = tag;
                // Highlights the button whose Tag matches the new filter and restores the default
                // look on all other buttons in the panel.
                foreach (UIElement child in FiltersPanel.Children)
                {
                    if (child is Button btn)
                    {
                        if (btn.Tag as string == tag)
                        {
                            btn.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
                            btn.Background = null;
                            btn.BorderThickness = new Thickness(1);
                        }
                        else
                        {
                            btn.Style = (Style)Application.Current.Resources["DefaultButtonStyle"];
                            btn.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(17, 255, 255, 255));
                            btn.BorderThickness = new Thickness(0);
                        }
                    }
                }
                UpdateFilteredList();
            }
        }

        private async void PingAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets every visible entry to the placeholder before measuring again.
            foreach (var vm in _filteredServers) vm.Ping = -1;
            await MeasurePingsAsync();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the ping cache before reloading the server list.
            _pingCache.Clear();
            await LoadServersAsync();
        }

        private async void SelectServerButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is VpnServer server)
            {
                var app = (App)Application.Current;
                
                app.SelectedServer = server;
                // The selection is set in memory and saved, then the list is redrawn so the
                // highlight moves to the new server.
                app.SaveSelectedServer(server);
                
                UpdateFilteredList();
                
                // An active or pending connection is switched over: the tunnel disconnects, pauses
                // for one second, then reconnects to the new server. The current split-tunnelling
                // and DNS settings are read from the app at that moment.
                if (VpnManager.Instance.State == PeldaRel.Services.ConnectionState.Connected ||
                    VpnManager.Instance.State == PeldaRel.Services.ConnectionState.Connecting)
                {
                    await VpnManager.Instance.DisconnectAsync();
                    await Task.Delay(1000);
                    bool splitTunnelingEnabled = app.SplitTunnelingEnabled;
                    string splitTunnelingMode = app.SplitTunnelingMode;
                    var splitTunnelingApps = app.SplitTunnelingApps;
                    var manageDnsSettings = app.ManageDnsSettings;
                    await VpnManager.Instance.ConnectAsync(server, splitTunnelingEnabled, splitTunnelingMode, splitTunnelingApps, manageDnsSettings);
                }
            }
        }
    }
}
