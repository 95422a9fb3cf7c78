/*
 * Lets the user switch split tunneling on or off, pick whether listed apps go through the VPN or
 * bypass it, and choose which executables are in that list. Each change is written to the App
 * settings through SaveSplitTunnelingConfig and then passed to TriggerVpnConfigReload, which
 * reconnects the VPN only while it is connected or connecting. LoadAppsAsync merges scanned apps
 * with saved process names into _allApps, and UpdateDisplayedApps filters that set by the search
 * text into the list view. A generation counter lets a newer load or an unload stop an older load,
 * and a revision counter folds quick successive changes into one reconnect loop.
 */
using PeldaRel.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace PeldaRel.Views;

public sealed partial class SplitTunnelingPage : Page
{
    /// <summary>
    /// The full, unfiltered set of rows; the list view only shows a filtered copy, so changes here
    /// appear only after UpdateDisplayedApps runs.
    /// </summary>
    private readonly List<AppInfoViewModel> _allApps = [];
    private bool _reloadRunning;
    /// <summary>
    /// Bumped on every settings change; while a reconnect loop is running, a change only raises
    /// this number and the loop notices it.
    /// </summary>
    private int _reloadRevision;
    /// <summary>
    /// Each LoadAppsAsync call keeps its own incremented value; once this moves on, through a newer
    /// load or an unload, the older call stops without touching the UI.
    /// </summary>
    private int _loadGeneration;
    private string _searchText = "";
    /// <summary>
    /// Stays true while Loaded copies saved settings into the toggle and radios, so the change
    /// events they raise neither save nor reconnect.
    /// </summary>
    private bool _isInitializing = true;

    public SplitTunnelingPage()
    {
        InitializeComponent();
        Loaded += SplitTunnelingPage_Loaded;
        Unloaded += (_, _) =>
        {
            // Makes any load still in flight abandon its work after its next await, once the page
            // is gone.
            _loadGeneration++;
        };
    }

    private void SplitTunnelingPage_Loaded(object sender, RoutedEventArgs e)
    {
        _isInitializing = true;

        var app = (App)Application.Current;

        // Set initial state
        SplitTunnelingToggle.IsOn = app.SplitTunnelingEnabled;
        // Any saved mode other than "ProxySelected" selects the bypass radio.
        if (app.SplitTunnelingMode == "ProxySelected")
        {
            ProxySelectedRadio.IsChecked = true;
        }
        else
        {
            BypassSelectedRadio.IsChecked = true;
        }

        UpdatePanelVisibilities(app.SplitTunnelingEnabled);

        // Not awaited: the load runs synchronously up to its first await, and the flag below is
        // cleared once it yields. Load failures are caught inside LoadAppsAsync.
        _ = LoadAppsAsync();
        _isInitializing = false;
    }

    private async Task LoadAppsAsync(bool refresh = false)
    {
        if (AppsLoadingRing == null || AppsListView == null)
        {
            return;
        }

        // For example, if Refresh is pressed while the first load still awaits the scan, the first
        // load holds 1 and the refresh holds 2. After its scan the first load returns, and its
        // finally block leaves the spinner to load 2.
        var generation = ++_loadGeneration;

        try
        {
            AppsLoadingRing.IsActive = true;
            AppsLoadingRing.Visibility = Visibility.Visible;
            AppsListView.IsEnabled = false;
            // The view keeps its previous ItemsSource, a separate list, until UpdateDisplayedApps
            // binds a new one.
            _allApps.Clear();

            var app = (App)Application.Current;
            // Process names are matched without regard to case here and in every other lookup on
            // this page.
            var savedApps = new HashSet<string>(app.SplitTunnelingApps, StringComparer.OrdinalIgnoreCase);

            var scannedApps = await AppScanner.ScanAsync(refresh);
            if (generation != _loadGeneration) return;

            // Populate ViewModels
            foreach (var appInfo in scannedApps)
            {
                if (generation != _loadGeneration) return;
                bool isChecked = savedApps.Contains(appInfo.ProcessName);
                _allApps.Add(new AppInfoViewModel(appInfo, isChecked));
                // Yields to the UI thread after every 12 rows, so 100 scanned apps give 8 short
                // pauses. The generation is checked again on each pass.
                if (_allApps.Count % 12 == 0)
                {
                    await Task.Delay(1);
                }
            }

            // Add any saved apps that are not currently running (manually added or previously selected)
            var scannedProcesses = new HashSet<string>(scannedApps.Select(s => s.ProcessName), StringComparer.OrdinalIgnoreCase);
            // Saved names the scan did not find get a checked "Custom Added" row, with the icon
            // fetched on the thread pool using the saved name as the path.
            foreach (var savedProcess in savedApps)
            {
                if (!scannedProcesses.Contains(savedProcess))
                {
                    // Both values are written through the out parameters inside the Task.Run
                    // lambda and are read only after the await.
                    int w = 0, h = 0;
                    var iconBytes = await Task.Run(() => AppScanner.ExtractIconBytes(savedProcess, out w, out h));
                    if (generation != _loadGeneration) return;
                    
                    var customApp = new AppInfo
                    {
                        Name = Path.GetFileNameWithoutExtension(savedProcess),
                        ProcessName = savedProcess,
                        Category = "Custom Added",
                        IsRunning = false,
                        IconPixels = iconBytes,
                        IconWidth = w,
                        IconHeight = h
                    };
                    _allApps.Add(new AppInfoViewModel(customApp, true));
                }
            }

            if (generation == _loadGeneration)
                UpdateDisplayedApps();
        }
        catch (Exception ex)
        {
            if (generation == _loadGeneration)
                ReloadStatusText.Text = "Не удалось загрузить список приложений: " + ex.Message;
        }
        finally
        {
            // Only the current load hides the spinner and re-enables the list, so a stale load
            // cannot end a newer load's busy state.
            if (generation == _loadGeneration)
            {
                AppsLoadingRing.IsActive = false;
                AppsLoadingRing.Visibility = Visibility.Collapsed;
                AppsListView.IsEnabled = true;
            }
        }
    }

    private void UpdateDisplayedApps()
    {
        IEnumerable<AppInfoViewModel> filtered = _allApps.AsEnumerable();

        // Matches the search text as a case-insensitive substring of either the display name or
        // the process name; empty text shows every row.
        if (!string.IsNullOrEmpty(_searchText))
        {
            filtered = filtered.Where(a =>
                a.AppInfo.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                a.AppInfo.ProcessName.Contains(_searchText, StringComparison.OrdinalIgnoreCase));
        }

        // A new list each time makes the view rebind, even when the filter leaves the same rows.
        AppsListView.ItemsSource = filtered.ToList();
    }

    private void UpdatePanelVisibilities(bool enabled)
    {
        var vis = enabled ? Visibility.Visible : Visibility.Collapsed;
        PolicySettingsPanel.Visibility = vis;
        AppsControlPanel.Visibility = vis;
    }

    private void SplitTunnelingToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;

        var app = (App)Application.Current;
        app.SplitTunnelingEnabled = SplitTunnelingToggle.IsOn;
        app.SaveSplitTunnelingConfig();
        UpdatePanelVisibilities(app.SplitTunnelingEnabled);

        TriggerVpnConfigReload();
    }

    private void RoutingRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;

        var app = (App)Application.Current;
        // One handler serves both radios, and the mode is taken from whichever radio is now
        // checked.
        if (ProxySelectedRadio.IsChecked == true)
        {
            app.SplitTunnelingMode = "ProxySelected";
        }
        else if (BypassSelectedRadio.IsChecked == true)
        {
            app.SplitTunnelingMode = "BypassSelected";
        }
        app.SaveSplitTunnelingConfig();

        TriggerVpnConfigReload();
    }

    private void AppCheckbox_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox Tag carries the row's AppInfo. Checking adds the name only if absent, and
        // unchecking removes every entry that matches it in any case.
        if (sender is CheckBox cb && cb.Tag is AppInfo appInfo)
        {
            var app = (App)Application.Current;
            if (cb.IsChecked == true)
            {
                // Add to list
                if (!app.SplitTunnelingApps.Contains(appInfo.ProcessName, StringComparer.OrdinalIgnoreCase))
                {
                    app.SplitTunnelingApps.Add(appInfo.ProcessName);
                }
            }
            else
            {
                // Remove from list
                app.SplitTunnelingApps.RemoveAll(name => string.Equals(name, appInfo.ProcessName, StringComparison.OrdinalIgnoreCase));
            }

            app.SaveSplitTunnelingConfig();
            TriggerVpnConfigReload();
        }
    }

    private void AppSearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Trimmed, and the filter runs again on each keystroke.
        _searchText = sender.Text.Trim();
        UpdateDisplayedApps();
    }

    private async void BrowseAppButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker();
            picker.ViewMode = PickerViewMode.List;
            picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            picker.FileTypeFilter.Add(".exe");

            // Initialize with window handle
            var window = ((App)Application.Current).MainWindowInstance;
            if (window != null)
            {
                // A desktop-app file picker needs the owning window's handle before it can be
                // shown.
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            }

            var file = await picker.PickSingleFileAsync();
            if (file != null)
            {
                // For "C:\Tools\app.exe" the process name is "app.exe" and the display name is
                // "app".
                var processName = file.Name;
                var name = Path.GetFileNameWithoutExtension(file.Path);
                
                // Simulate manual add
                var app = (App)Application.Current;
                
                // If it's not in the scanned apps, let's create a fake or real record
                if (!_allApps.Any(a => a.AppInfo.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)))
                {
                    int w = 0, h = 0;
                    string executablePath = file.Path;

                    // Here the icon comes from the chosen file's full path, while the scan and
                    // load paths pass only a process name.
                    var iconBytes = await Task.Run(() => AppScanner.ExtractIconBytes(executablePath, out w, out h));

                    var customApp = new AppInfo
                    {
                        Name = name,
                        ProcessName = processName,
                        Category = "Custom Added",
                        IsRunning = false,
                        IconPixels = iconBytes,
                        IconWidth = w,
                        IconHeight = h
                    };
                    // Inserted at index 0, so the new row shows at the top of the list.
                    _allApps.Insert(0, new AppInfoViewModel(customApp, true));
                }
                else
                {
                    // An existing row gets ticked, to stay in line with the saved list below.
                    _allApps.First(a => a.AppInfo.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)).IsChecked = true;
                }

                // Settings are saved only when the list actually changes, but the reload is
                // triggered either way.
                if (!app.SplitTunnelingApps.Contains(processName, StringComparer.OrdinalIgnoreCase))
                {
                    app.SplitTunnelingApps.Add(processName);
                    app.SaveSplitTunnelingConfig();
                }

                UpdateDisplayedApps();
                TriggerVpnConfigReload();
            }
        }
        catch (Exception ex)
        {
            // Picker and icon errors both end up in the status line.
            ReloadStatusText.Text = "Не удалось добавить приложение: " + ex.Message;
        }
    }

    private async void RefreshAppsButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAppsAsync(refresh: true);
    }

    private void ManualAddButton_Click(object sender, RoutedEventArgs e)
    {
        AddManualApp();
    }

    private void ManualAppTextBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            AddManualApp();
        }
    }

    private void AddManualApp()
    {
        if (ManualAppTextBox == null) return;
        string processName = ManualAppTextBox.Text.Trim();
        if (string.IsNullOrEmpty(processName)) return;

        // Normalizes the typed name, so "chrome" becomes "chrome.exe" and "Tool.EXE" stays
        // unchanged.
        if (!processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            processName += ".exe";
        }

        var app = (App)Application.Current;

        // Check if it exists in the list already (if not, add manually)
        if (!_allApps.Any(a => a.AppInfo.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)))
        {
            int w = 0, h = 0;
            var iconBytes = AppScanner.ExtractIconBytes("", out w, out h);

            var customApp = new AppInfo
            {
                Name = Path.GetFileNameWithoutExtension(processName),
                ProcessName = processName,
                Category = "Custom Added",
                IsRunning = false,
                IconPixels = iconBytes,
                IconWidth = w,
                IconHeight = h
            };
            _allApps.Insert(0, new AppInfoViewModel(customApp, true));
        }
        else
        {
            var existingApp = _allApps.FirstOrDefault(a => a.AppInfo.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase));
            if (existingApp != null) existingApp.IsChecked = true;
        }

        if (!app.SplitTunnelingApps.Contains(processName, StringComparer.OrdinalIgnoreCase))
        {
            app.SplitTunnelingApps.Add(processName);
            app.SaveSplitTunnelingConfig();
        }

        // Clears the box so the next name can be typed straight away.
        ManualAppTextBox.Text = "";
        UpdateDisplayedApps();
        TriggerVpnConfigReload();
    }

    /// <summary>
    /// Coalesces changes into one reconnect. Each change raises the revision, and only the first
    /// call runs the loop. The loop waits 500 ms, reconnects with the current settings, and repeats
    /// while newer changes have arrived.
    /// </summary>
    private async void TriggerVpnConfigReload()
    {
        // Raised before the running check, so a change made while the loop runs is still counted.
        _reloadRevision++;
        if (_reloadRunning) return;

        var manager = VpnManager.Instance;
        // With no live connection the settings are only saved, to be used at the next connect.
        if (manager.State != ConnectionState.Connected && manager.State != ConnectionState.Connecting)
        {
            return;
        }

        var app = (App)Application.Current;
        // Prefers the server in use and falls back to the selected one.
        var currentServer = manager.CurrentServer ?? app.SelectedServer;
        if (currentServer == null) return;

        _reloadRunning = true;
        ReloadStatusText.Text = "Применяем настройки…";
        try
        {
            int lastAppliedRevision;
            do
            {
                lastAppliedRevision = _reloadRevision;
                await Task.Delay(500);
                // If a change arrived during the wait, continue goes to the while test, which is
                // true, so the wait starts over. For example, changes at 0 ms and 300 ms give one
                // reconnect, at about 1000 ms.
                if (lastAppliedRevision != _reloadRevision) continue;

                // The user may have disconnected during the wait, so nothing is restarted.
                if (manager.State != ConnectionState.Connected &&
                    manager.State != ConnectionState.Connecting)
                {
                    ReloadStatusText.Text = "";
                    return;
                }

                await manager.DisconnectAsync();
                // Re-read after disconnecting: changes made during the disconnect are in the settings
                // ConnectAsync reads below, while changes made during ConnectAsync are caught by
                // the loop condition.
                lastAppliedRevision = _reloadRevision;
                bool connected = await manager.ConnectAsync(
                    currentServer,
                    app.SplitTunnelingEnabled,
                    app.SplitTunnelingMode,
                    app.SplitTunnelingApps.ToList(),
                    app.ManageDnsSettings
                );
                // A failed connect ends the loop, and the message says the settings were kept.
                if (!connected)
                {
                    ReloadStatusText.Text = "Настройки сохранены. Подключение VPN не установлено.";
                    return;
                }
            } while (lastAppliedRevision != _reloadRevision);
            ReloadStatusText.Text = "";
        }
        catch (Exception)
        {
            // Records the failure against the server and tries to leave the VPN disconnected,
            // ignoring any error from that disconnect.
            ReloadStatusText.Text = "Не удалось переподключить VPN. Настройки сохранены; попробуйте подключиться снова.";
            app.ApiClient.Diagnostics.RecordServer(DiagnosticCode.VPN_ERROR, currentServer);
            try { await manager.DisconnectAsync(); } catch { }
        }
        finally
        {
            // Cleared in every case, so the next change can start a new loop.
            _reloadRunning = false;
        }
    }

}
