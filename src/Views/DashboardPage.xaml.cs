/*
 * Shows the VPN connection state, the chosen server with its flag, the session time and the ping,
 * and lets the user pick a server from a flyout and toggle the connection. Loaded subscribes to
 * VpnManager state changes and starts a 30-second timer, and every state change goes through
 * UpdateVisualState, which also starts a new latency refresh. CheckSubscriptionStatusAsync
 * refreshes the lease and profile, then may lock the toggle button or start one auto-connect. A
 * manual connect first waits for a fresh lease under _leaseConnectCancel, which the status check
 * and the toggle button both consult. Unloaded cancels pending work and detaches handlers, and
 * _loaded tells late async results to drop their UI writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using PeldaRel.Services;

namespace PeldaRel.Views
{
        public sealed partial class DashboardPage : Page
    {
        /// <summary>
        /// Shared singleton; state and current server are always read from it at the moment of use,
        /// never copied into this page.
        /// </summary>
        private readonly VpnManager _vpnManager;
        private readonly FenteToClient _apiClient;
        /// <summary>
        /// Ticks once per second and is started and stopped by UpdateVisualState, so it only
        /// redraws the elapsed time while connected.
        /// </summary>
        private readonly DispatcherTimer _sessionTimer;
        /// <summary>
        /// The ping and the subscription status refresh every 30 seconds while the page is loaded.
        /// </summary>
        private readonly DispatcherTimer _latencyTimer = new() { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Each source belongs to one in-flight measurement run; starting a new run cancels the old
        /// one, so a slower, older result is discarded instead of overwriting a newer one.
        /// </summary>
        private CancellationTokenSource _latencyCancel, _listLatencyCancel;
        /// <summary>
        /// True between Loaded and Unloaded; async continuations check it before touching the UI,
        /// and the flyout only repopulates on open while it is set.
        /// </summary>
        bool _loaded;
        // Попытка подключения, ожидающая свежую аренду; null, пока такой попытки нет.
        CancellationTokenSource _leaseConnectCancel;

        public DashboardPage()
        {
            this.InitializeComponent();
            _vpnManager = VpnManager.Instance;
            _apiClient = ((App)Application.Current).ApiClient;

            _sessionTimer = new DispatcherTimer();
            _sessionTimer.Interval = TimeSpan.FromSeconds(1);
            _sessionTimer.Tick += SessionTimer_Tick;
            // Both refreshes are fired without awaiting, so they run independently and a failure
            // or delay in one does not hold up the other.
            _latencyTimer.Tick += (_, _) => { _ = RefreshLatencyAsync(); _ = CheckSubscriptionStatusAsync(); };
            // Rebuilding on each open keeps the selection mark and the latency values current.
            ServerListFlyout.Opened += (_, _) => { if (_loaded) PopulateFlyoutServers(); };

            // Loaded attaches StateChanged and Unloaded removes it, so a page loaded several times
            // never holds duplicate subscriptions.
            this.Loaded += DashboardPage_Loaded;
            this.Unloaded += DashboardPage_Unloaded;
        }

        private void DashboardPage_Loaded(object sender, RoutedEventArgs e)
        {
            _loaded = true;
            _latencyTimer.Start();
            _vpnManager.StateChanged += VpnManager_StateChanged;

            // Applies the current state at once, since the page may have missed changes while it
            // was not subscribed.
            UpdateVisualState(_vpnManager.State);

            if (_vpnManager.State == ConnectionState.Connected)
            {
                _sessionTimer.Start();
            }

            PopulateFlyoutServers();
            _ = CheckSubscriptionStatusAsync();
        }

        /// <summary>
        /// A server counts as selected when host, port and protocol all match, so two entries with
        /// different names but the same endpoint both get the mark.
        /// </summary>
        private void PopulateFlyoutServers()
        {
            var app = (App)Application.Current;
            var selected = app.SelectedServer;

            var flyoutList = new List<FlyoutServerItem>();
            foreach (var server in app.CachedServers)
            {
                bool isSelected = selected != null &&
                                  selected.Host == server.Host &&
                                  selected.Port == server.Port &&
                                  selected.Protocol == server.Protocol;

                string code = GetCountryCode(server.Name);

                flyoutList.Add(new FlyoutServerItem
                {
                    Server = server,
                    FlagUrl = $"https://flagcdn.com/w80/{code}.png",
                    IsSelectedVisibility = isSelected ? Visibility.Visible : Visibility.Collapsed
                });
            }

            // A new list instance is set every time, which is why RefreshLatencyAsync reads
            // ItemsSource again instead of holding a reference.
            FlyoutServerListView.ItemsSource = flyoutList;

            // Cancelling first keeps at most one flyout measurement run active.
            _listLatencyCancel?.Cancel();
            _listLatencyCancel = new CancellationTokenSource();
            _ = MeasureFlyoutAsync(flyoutList, _listLatencyCancel.Token);
        }

        /// <summary>
        /// Every item is probed, but the semaphore allows four probes at once; with 10 servers, 10
        /// tasks start, four measure and six wait for a slot. WaitAsync sits before the try, so a
        /// cancelled wait that never took a slot does not release one. Cancellation surfaces as
        /// OperationCanceledException and is swallowed, ending the run silently.
        /// </summary>
        private async Task MeasureFlyoutAsync(List<FlyoutServerItem> items, CancellationToken token)
        {
            using var semaphore = new SemaphoreSlim(4);
            try
            {
                await Task.WhenAll(items.Select(async item =>
                {
                    await semaphore.WaitAsync(token);
                    try
                    {
                        int latency = await ServerLatency.MeasureTcpAsync(item.Server, token);
                        // Results that arrive after cancellation or unload are dropped rather than
                        // written into rows.
                        if (token.IsCancellationRequested || !_loaded) return;
                        // На активный сервер подключённое туннельное значение — строки согласованы.
                        item.Latency = _vpnManager.State == ConnectionState.Connected &&
                                       _vpnManager.CurrentServer?.ConnectionKey == item.Server.ConnectionKey
                            ? ConnectionLatencyText.Text
                            : ServerLatency.TcpText(latency);
                    }
                    finally { semaphore.Release(); }
                }));
            }
            catch (OperationCanceledException) { }
        }

        // Подключённый сервер получает пинг через туннель, выбранный, но не
        // подключённый — TCP-пинг до сервера.
        private async Task RefreshLatencyAsync()
        {
            // Cancels any earlier refresh first, so only the newest one can write the ping text.
            _latencyCancel?.Cancel();
            _latencyCancel = new CancellationTokenSource();
            var token = _latencyCancel.Token;

            var state = _vpnManager.State;
            // A connected tunnel is measured for its current server; in any other state the
            // selected server is used.
            var server = state == ConnectionState.Connected ? _vpnManager.CurrentServer : ((App)Application.Current).SelectedServer;
            // The placeholder is written before any check, and the text is emptied when no server
            // applies.
            ConnectionLatencyText.Text = server == null ? "" : "Пинг: измеряется…";

            if (!_loaded || server == null) return;

            // No measurement runs during a transition; the next state change calls
            // UpdateVisualState, which runs this method again.
            if (state == ConnectionState.Connecting || state == ConnectionState.Disconnecting)
            {
                ConnectionLatencyText.Text = "Пинг после подключения";
                return;
            }

            try
            {
                // The state captured at the start picks both the probe and the formatter, so the
                // two always match even if the state moves on mid-measure. A null result leaves
                // the placeholder text in place.
                int? ms = state == ConnectionState.Connected
                    ? await _vpnManager.MeasureTunnelLatencyAsync(token)
                    : await ServerLatency.MeasureTcpAsync(server, token);
                if (token.IsCancellationRequested || !_loaded || ms is null) return;

                string text = state == ConnectionState.Connected
                    ? ServerLatency.TunnelText(ms.Value)
                    : ServerLatency.TcpText(ms.Value);
                ConnectionLatencyText.Text = text;

                // PopulateFlyoutServers заменяет ItemsSource, поэтому берём текущий список;
                // строка этого сервера получает только что измеренное значение.
                if (FlyoutServerListView.ItemsSource is List<FlyoutServerItem> items)
                {
                    // Every row with the same connection key gets the value, so duplicate entries
                    // stay consistent.
                    foreach (var fi in items.Where(x => x.Server.ConnectionKey == server.ConnectionKey))
                        fi.Latency = text;
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Runs when the user picks a row; it is async void, so errors thrown after an await are
        /// not caught here.
        /// </summary>
        private async void FlyoutServerListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FlyoutServerListView.SelectedItem is FlyoutServerItem item)
            {
                var app = (App)Application.Current;
                var selected = item.Server;   // захвачен; PopulateFlyoutServers заменяет ItemsSource

                ServerListFlyout.Hide();

                var currentSelected = app.SelectedServer;
                // Uses the same endpoint test as PopulateFlyoutServers; picking the server that is
                // already selected changes nothing.
                bool isSame = currentSelected != null &&
                              currentSelected.Host == selected.Host &&
                              currentSelected.Port == selected.Port &&
                              currentSelected.Protocol == selected.Protocol;

                if (!isSame)
                {
                    // Saving first lets the rebuilt list and the visual state see the new
                    // selection.
                    app.SaveSelectedServer(selected);
                    PopulateFlyoutServers();
                    UpdateVisualState(_vpnManager.State);
                    // UpdateVisualState unlocks an idle button; the status check locks it again at once.
                    if (_vpnManager.State == ConnectionState.Disconnected) _ = CheckSubscriptionStatusAsync();

                    // Если VPN был подключён или подключался, переподключить к новому серверу
                    if (_vpnManager.State == ConnectionState.Connected || _vpnManager.State == ConnectionState.Connecting)
                    {
                        // Reconnect path: disconnect, pause one second, then connect;
                        // TriggerVpnConnectAsync reads SelectedServer, which now holds the new
                        // choice.
                        await _vpnManager.DisconnectAsync();
                        await Task.Delay(1000);
                        await TriggerVpnConnectAsync();
                    }
                }
            }
        }

        /// <summary>
        /// The device-limit bar is set right after the lease refresh, before the profile is
        /// fetched. A disabled subscription takes precedence over the device limit when choosing
        /// the lock message. Locks are only applied while disconnected, so an active connection can
        /// still be ended. Any exception ends the method with the UI left as it was.
        /// </summary>
        private async Task CheckSubscriptionStatusAsync()
        {
            try
            {
                var app = (App)Application.Current;
                // Применяем аренду прежде чем читать флаги: если лимит
                // устройств превышен, кнопка подключения должна заблокироваться
                // сразу, а не ждать фонового таймера.
                await _apiClient.VerifyAndRefreshLeaseAsync();
                DeviceLimitAlertInfoBar.IsOpen = app.IsDeviceLimitExceeded;

                var profile = await _apiClient.GetProfileAsync();
                // The check runs after the profile fetch, so a connect attempt that began during
                // the fetch still keeps its connecting visuals.
                if (_leaseConnectCancel != null)
                {
                    // Попытка подключения уже ждёт свежей аренды; не затираем итог.
                    return;
                }
                // A null profile changes nothing beyond the device-limit bar.
                if (profile != null)
                {
                    // The comparison ignores case, so "Disabled" also locks the button.
                    bool isDisabled = profile.Status.Equals("disabled", StringComparison.OrdinalIgnoreCase);
                    SubscriptionAlertInfoBar.IsOpen = isDisabled;

                    if (isDisabled)
                    {
                        if (_vpnManager.State == ConnectionState.Disconnected)
                        {
                            VpnToggleButton.IsEnabled = false;
                            StatusTitleText.Text = "ДОСТУП ПРИОСТАНОВЛЕН";
                            StatusTitleText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 69, 58));
                        }
                    }
                    else if (app.IsDeviceLimitExceeded)
                    {
                        if (_vpnManager.State == ConnectionState.Disconnected)
                        {
                            VpnToggleButton.IsEnabled = false;
                            StatusTitleText.Text = "ЛИМИТ УСТРОЙСТВ ПРЕВЫШЕН";
                            StatusTitleText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 69, 58));
                        }
                    }
                    else
                    {
                        // Only the case with an active subscription and no device limit unlocks
                        // the button.
                        if (_vpnManager.State == ConnectionState.Disconnected)
                        {
                            VpnToggleButton.IsEnabled = true;

                            // Если подписка была приостановлена и только что стала активной (или включилось
                            // автосоединение), запустить автоматическое подключение, если выбран сервер.
                            // (Состояние еще Disconnected, кнопка была заблокирована)
                            UpdateVisualState(ConnectionState.Disconnected);

                            // The flag is set before the connect starts, so the 30-second status
                            // checks start at most one auto-connect per session; a manual toggle
                            // press sets it too.
                            if (app.AutoConnectToLastLocation && app.SelectedServer != null && !app.AutoConnectedThisSession)
                            {
                                app.AutoConnectedThisSession = true;
                                _ = TriggerVpnConnectAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Тихо игнорируем ошибки получения — сеть может быть недоступна после VPN-туннеля
            }
        }

        /// <summary>
        /// The button is disabled during the call to block repeat presses and re-enabled in
        /// finally, after any error dialog has closed. The status check afterwards updates the bar
        /// and the button from the new lease.
        /// </summary>
        private async void ResetDevicesActionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResetDevicesActionButton.IsEnabled = false;
                await _apiClient.ResetDevicesAsync();
                await _apiClient.VerifyAndRefreshLeaseAsync();
                await CheckSubscriptionStatusAsync();
            }
            catch (Exception)
            {
                var dialog = new ContentDialog
                {
                    Title = "Ошибка",
                    Content = "Не удалось сбросить устройства. Пожалуйста, попробуйте еще раз.",
                    CloseButtonText = "ОК",
                    XamlRoot = this.XamlRoot
                };
                await dialog.ShowAsync();
            }
            finally
            {
                ResetDevicesActionButton.IsEnabled = true;
            }
        }

        private void DashboardPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancelling makes a click handler that is waiting for a lease return through its
            // catch without connecting.
            _leaseConnectCancel?.Cancel();
            _leaseConnectCancel = null;

            // The timers are stopped and the handler detached, so an unloaded page gets no further
            // updates.
            _loaded = false;
            _latencyTimer.Stop();
            _latencyCancel?.Cancel();
            _listLatencyCancel?.Cancel();
            _vpnManager.StateChanged -= VpnManager_StateChanged;
            _sessionTimer.Stop();
        }

        private void VpnManager_StateChanged(object sender, ConnectionState state)
        {
            UpdateVisualState(state);
        }

        /// <summary>
        /// Each call starts a latency refresh, then sets the title, icon, colours, info text,
        /// session timer and button for the state. Disconnecting changes only the title and info
        /// text and disables the button; the icon and ring keep the previous state's look.
        /// </summary>
        private void UpdateVisualState(ConnectionState state)
        {
            _ = RefreshLatencyAsync();
            switch (state)
            {
                case ConnectionState.Disconnected:
                    StatusTitleText.Text = "ЗАЩИТА ОТКЛЮЧЕНА";
                    StatusTitleText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 69, 58));

                    PowerIcon.Glyph = "\uE7E8";
                    PowerIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 134, 134, 139));
                    PowerText.Text = "Подключить";
                    PowerText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 134, 134, 139));

                    // Alpha 51 of 255 is about 20% opacity; Connecting uses 102 (40%) and
                    // Connected 170 (about 67%), so the ring grows stronger as the connection
                    // progresses.
                    OuterGlowRing.Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 134, 134, 139));

                    var appDisc = (App)Application.Current;
                    SelectedServerInfoText.Text = appDisc.SelectedServer != null
                        ? $"Выбран: {appDisc.SelectedServer.Name}"
                        : "Сервер не выбран";

                    // The display is reset because SessionTimer_Tick no longer runs once the timer
                    // stops.
                    _sessionTimer.Stop();
                    SessionTimeText.Text = "00:00:00";
                    VpnToggleButton.IsEnabled = true;
                    break;

                case ConnectionState.Connecting:
                    StatusTitleText.Text = "ПОДКЛЮЧЕНИЕ...";
                    StatusTitleText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 149, 0));

                    PowerIcon.Glyph = "\uF13C";
                    PowerIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 149, 0));
                    PowerText.Text = "Отменить";
                    PowerText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 149, 0));

                    OuterGlowRing.Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 255, 149, 0));

                    var appConn = (App)Application.Current;
                    SelectedServerInfoText.Text = appConn.SelectedServer != null
                        ? $"Подключение к: {appConn.SelectedServer.Name}"
                        : "Подключение...";
                    VpnToggleButton.IsEnabled = true;
                    break;

                case ConnectionState.Connected:
                    StatusTitleText.Text = "ЗАЩИТА АКТИВНА";
                    StatusTitleText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 48, 209, 88));

                    PowerIcon.Glyph = "\uE7E8";
                    PowerIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 10, 132, 255));
                    PowerText.Text = "Отключить";
                    PowerText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 10, 132, 255));

                    OuterGlowRing.Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(170, 10, 132, 255));

                    SelectedServerInfoText.Text = _vpnManager.CurrentServer != null
                        ? $"Подключено к: {_vpnManager.CurrentServer.Name} ({_vpnManager.CurrentServer.Protocol})"
                        : "Подключено к серверу";

                    _sessionTimer.Start();
                    VpnToggleButton.IsEnabled = true;
                    break;

                case ConnectionState.Disconnecting:
                    StatusTitleText.Text = "ОТКЛЮЧЕНИЕ...";
                    StatusTitleText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 69, 58));
                    SelectedServerInfoText.Text = "Отключение...";
                    VpnToggleButton.IsEnabled = false;
                    break;
            }

            // The flag follows the connected server while connected, otherwise the selected
            // server.
            var app = (App)Application.Current;
            var serverToShow = (state == ConnectionState.Connected)
                ? _vpnManager.CurrentServer
                : app.SelectedServer;

            if (serverToShow != null)
            {
                string code = GetCountryCode(serverToShow.Name);
                string flagUrl = $"https://flagcdn.com/w80/{code}.png";
                SelectedServerFlagImage.Source = new BitmapImage(new Uri(flagUrl));
                SelectedServerFlagBorder.Visibility = Visibility.Visible;
            }
            else
            {
                SelectedServerFlagBorder.Visibility = Visibility.Collapsed;
            }
        }

        private string GetCountryCode(string name)
        {
            // No host is passed, so only the name is matched; an unknown name gives "un".
            return LocationNames.CountryCode(name, "");
        }

        /// <summary>
        /// A press cancels a pending lease wait if there is one; otherwise it connects when
        /// disconnected or disconnects when connecting or connected. In Disconnecting nothing
        /// happens, and that state disables the button anyway.
        /// </summary>
        private async void VpnToggleButton_Click(object sender, RoutedEventArgs e)
        {
            var app = (App)Application.Current;
            // Any press marks the session, so the status check will not auto-connect after a
            // manual action.
            app.AutoConnectedThisSession = true;

            // Если идёт попытка подключения, ожидающая аренду, отменяем её, не тогглим.
            if (_leaseConnectCancel != null)
            {
                _leaseConnectCancel.Cancel();
                _leaseConnectCancel = null;
                UpdateVisualState(_vpnManager.State);
                return;
            }

            if (_vpnManager.State == ConnectionState.Disconnected)
            {
                if (app.SelectedServer == null)
                {
                    var dialog = new ContentDialog
                    {
                        Title = "Выберите сервер",
                        Content = "Перед подключением вам необходимо выбрать VPN-сервер во вкладке «Серверы».",
                        CloseButtonText = "ОК",
                        XamlRoot = this.XamlRoot
                    };
                    await dialog.ShowAsync();
                    return;
                }

                // Подключаемся только со свежей арендой: пока она обновляется, повторное
                // нажатие отменяет попытку, а при превышенном лимите устройств
                // подключение прерывается и показывается причина.
                var server = app.SelectedServer;
                _apiClient.Diagnostics.RecordServer(DiagnosticCode.USER_CONNECT, app.SelectedServer);
                // The source is disposed when the handler returns; _leaseConnectCancel points to
                // it only while the lease wait is pending.
                using var attempt = new CancellationTokenSource();
                _leaseConnectCancel = attempt;
                // Shows connecting visuals although VpnManager is still Disconnected; meanwhile
                // CheckSubscriptionStatusAsync leaves the UI alone because the field is set.
                UpdateVisualState(ConnectionState.Connecting);
                try
                {
                    // WaitAsync only stops waiting on cancel; the lease refresh task itself keeps
                    // running in the background.
                    await _apiClient.VerifyAndRefreshLeaseAsync().WaitAsync(attempt.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                finally
                {
                    // The field is cleared only if it still holds this attempt; the cancel branch
                    // of this handler and Unloaded have already cleared it and restored the
                    // visuals themselves.
                    if (ReferenceEquals(_leaseConnectCancel, attempt))
                    {
                        _leaseConnectCancel = null;
                        // Restores the visuals for the real state, normally Disconnected, before
                        // ConnectAsync raises its own state changes.
                        UpdateVisualState(_vpnManager.State);
                    }
                }

                // A cancel that lands after the lease wait has finished still stops the connect
                // here.
                if (attempt.IsCancellationRequested)
                {
                    return;
                }

                DeviceLimitAlertInfoBar.IsOpen = app.IsDeviceLimitExceeded;
                if (app.IsDeviceLimitExceeded)
                {
                    // With the field already cleared, the status check now locks the button and
                    // shows the device-limit title.
                    await CheckSubscriptionStatusAsync();
                    return;
                }

                // Settings, and the server, are read after the lease wait, so changes made during
                // the wait are used.
                server = app.SelectedServer ?? server;
                bool splitTunnelingEnabled = app.SplitTunnelingEnabled;
                string splitTunnelingMode = app.SplitTunnelingMode;
                var splitTunnelingApps = app.SplitTunnelingApps;
                bool manageDnsSettings = app.ManageDnsSettings;

                await _vpnManager.ConnectAsync(server, splitTunnelingEnabled, splitTunnelingMode, splitTunnelingApps, manageDnsSettings);
            }
            // Connecting и Connected отключают туннель, так что кнопка отменяет и идущее подключение.
            else if (_vpnManager.State == ConnectionState.Connecting ||
                     _vpnManager.State == ConnectionState.Connected)
            {
                _apiClient.Diagnostics.RecordServer(DiagnosticCode.USER_DISCONNECT, _vpnManager.CurrentServer);
                await _vpnManager.DisconnectAsync();
            }
        }

        private async Task TriggerVpnConnectAsync()
        {
            // Used by auto-connect and by reconnecting after a server change; it does nothing
            // without a selected server.
            var app = (App)Application.Current;
            if (app.SelectedServer == null)
            {
                return;
            }

            bool splitTunnelingEnabled = app.SplitTunnelingEnabled;
            string splitTunnelingMode = app.SplitTunnelingMode;
            var splitTunnelingApps = app.SplitTunnelingApps;
            bool manageDnsSettings = app.ManageDnsSettings;

            await _vpnManager.ConnectAsync(app.SelectedServer, splitTunnelingEnabled, splitTunnelingMode, splitTunnelingApps, manageDnsSettings);
        }

        /// <summary>
        /// Elapsed time comes from the local clock; MinValue means no start time is known. The hh
        /// format drops whole days, so 1 h 2 min 3 s shows 01:02:03, and 25 hours shows 01:00:00.
        /// </summary>
        private void SessionTimer_Tick(object sender, object e)
        {
            if (_vpnManager.ConnectionStartTime != DateTime.MinValue)
            {
                TimeSpan elapsed = DateTime.Now - _vpnManager.ConnectionStartTime;
                SessionTimeText.Text = elapsed.ToString(@"hh\:mm\:ss");
            }
            else
            {
                SessionTimeText.Text = "00:00:00";
            }
        }
    }
}
