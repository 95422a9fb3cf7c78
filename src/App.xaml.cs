/*
 * Holds the app-wide state of the client: the selected server, the cached server list, general
 * settings, split-tunnelling choices and a per-install id, with each kept as JSON or text under a
 * FenteTo folder in local app data. On launch, OnLaunched clears left-over cores, loads every
 * saved file into the App's properties, and only then builds and shows the main window, so the
 * window starts with restored values. Other code reads and changes these properties and calls the
 * matching Save method to write them back. Loading and saving swallow errors and fall back to
 * defaults, so a missing or corrupt file never stops startup. When enabled, an update check runs
 * in the background after launch, and if no install was staged it asks the user through a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using PeldaRel.Services;

namespace PeldaRel
{
    /// <summary>
    /// Application entry point: restores local state and opens the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Backing field for ApiClient; it stays null until the property is first read.
        /// </summary>
        private FenteToClient? _apiClient;
        public Window? MainWindowInstance { get; set; }
        /// <summary>
        /// Builds the client on first access and reuses that one instance afterwards, so every
        /// caller shares the same client and its Diagnostics.
        /// </summary>
        public FenteToClient ApiClient => _apiClient ??= new FenteToClient();
        /// <summary>
        /// Restored from selected_server.json by LoadSelectedServer; it stays null when that file
        /// is absent or unreadable.
        /// </summary>
        public Services.VpnServer? SelectedServer { get; set; }

        public bool SplitTunnelingEnabled { get; set; } = false;
        /// <summary>
        /// Same value the loader falls back to when split_config.json is missing or unreadable.
        /// </summary>
        public string SplitTunnelingMode { get; set; } = "ProxySelected";
        public List<string> SplitTunnelingApps { get; set; } = new List<string>();
        public List<Services.VpnServer> CachedServers { get; set; } = new();

        /// <summary>
        /// Each of these file names is combined with the FenteTo folder under local app data,
        /// except that the split config can fall back to the app's base directory.
        /// </summary>
        const string SplitConfigFilename = "split_config.json";
        const string ServersCacheFilename = "cached_servers.json";
        const string SettingsFilename = "app_settings.json";
        const string SelectedServerFilename = "selected_server.json";

        public bool MinimizeToTray { get; set; } = true;
        public bool AutostartEnabled { get; set; } = false;
        public bool StartMinimized { get; set; } = false;
        public bool ManageDnsSettings { get; set; } = true;
        public bool XboxDnsEnabled { get; set; } = false;
        public bool AutoUpdateCheck { get; set; } = true;
        public bool AutoConnectToLastLocation { get; set; } = false;
        /// <summary>
        /// Not written by SaveSettings, so it resets to false on every launch.
        /// </summary>
        public bool AutoConnectedThisSession { get; set; } = false;
        public bool IsDeviceLimitExceeded { get; set; } = false;

        public App()
        {
            // A failure here is logged to crash_log.txt and then rethrown, so the app still fails
            // as it would without the log.
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                WriteCrashLog("App Constructor", ex);
                throw;
            }
        }

        /// <summary>
        /// Cached for the process after the first read, so the file is touched at most once while
        /// it is usable.
        /// </summary>
        private static string? _hwid;
        public static string Hwid
        {
            get
            {
                if (string.IsNullOrEmpty(_hwid))
                {
                    try
                    {
                        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        var appDir = Path.Combine(localAppData, "FenteTo");
                        if (!Directory.Exists(appDir)) Directory.CreateDirectory(appDir);

                        var hwidPath = Path.Combine(appDir, "hwid.txt");
                        // The id is kept in a file so it stays the same across launches;
                        // surrounding whitespace is trimmed so a hand-edited file still matches,
                        // and an empty file gets a new id like a missing one.
                        if (File.Exists(hwidPath))
                        {
                            _hwid = File.ReadAllText(hwidPath).Trim();
                        }
                        if (string.IsNullOrEmpty(_hwid))
                        {
                            // Format "D" gives the hyphenated 36-character form, which is written
                            // back so later launches read the same id.
                            _hwid = Guid.NewGuid().ToString("D");
                            File.WriteAllText(hwidPath, _hwid);
                        }
                    }
                    catch
                    {
                        // If the folder or file can't be used, the fresh id is kept in memory
                        // only, so it lasts for this process alone.
                        _hwid = Guid.NewGuid().ToString("D");
                    }
                }
                return _hwid;
            }
        }

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            try
            {
                // Clean up any left-over cores from previous runs or crashes
                VpnManager.KillOrphanedCores();

                // Load local servers list from disk behind the scenes
                LoadCachedServers();
                // Loads must finish before the window is built below, because the window reads
                // these properties while starting up.
                LoadSelectedServer();

                // Load application settings
                LoadSettings();

                // Load split tunneling configuration
                LoadSplitTunnelingConfig();

                MainWindowInstance = new MainWindow();
                MainWindowInstance.Activate();

                // Read after LoadSettings, so the saved choice decides whether the check runs, not
                // the property's initial value.
                if (AutoUpdateCheck)
                {
                    // Fire-and-forget: the task catches all its own errors, so discarding it can't
                    // leave a faulted task unobserved.
                    _ = CheckForUpdatesInBackgroundAsync();
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown so a startup failure is recorded before the app goes down.
                WriteCrashLog("OnLaunched", ex);
                throw;
            }
        }

        public void LoadCachedServers()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appDir = Path.Combine(localAppData, "FenteTo");
                if (!Directory.Exists(appDir)) Directory.CreateDirectory(appDir);

                var serversPath = Path.Combine(appDir, ServersCacheFilename);
                if (File.Exists(serversPath))
                {
                    var json = File.ReadAllText(serversPath);
                    // A file that holds the JSON literal null deserializes to null and, like a
                    // parse error, ends in the empty list below.
                    var servers = JsonSerializer.Deserialize<List<Services.VpnServer>>(json);
                    if (servers != null)
                    {
                        CachedServers = servers;
                        return;
                    }
                }
            }
            catch { }

            // Reached when the file is missing, unreadable or null, so CachedServers is never left
            // null.
            CachedServers = new List<Services.VpnServer>();
        }

        public void LoadSelectedServer()
        {
            try
            {
                // The folder isn't created here because File.Exists simply returns false when it
                // is missing.
                var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo");
                var configPath = Path.Combine(appDir, SelectedServerFilename);
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    SelectedServer = JsonSerializer.Deserialize<Services.VpnServer>(json);
                }
            }
            catch { }
        }

        public void SaveSelectedServer(Services.VpnServer? server)
        {
            try
            {
                // The choice is recorded in diagnostics before the property or file changes,
                // including when the server is null.
                ApiClient.Diagnostics.RecordServer(Services.DiagnosticCode.SERVER_SELECTED, server);
                SelectedServer = server;
                var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo");
                if (!Directory.Exists(appDir)) Directory.CreateDirectory(appDir);

                var configPath = Path.Combine(appDir, SelectedServerFilename);
                // Clearing the choice deletes the file, so the next LoadSelectedServer leaves
                // SelectedServer null instead of restoring an old server.
                if (server == null)
                {
                    if (File.Exists(configPath))
                        File.Delete(configPath);
                }
                else
                {
                    var json = JsonSerializer.Serialize(server, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(configPath, json);
                }
            }
            catch { }
        }

        private async Task CheckForUpdatesInBackgroundAsync()
        {
            try
            {
                // Wait a few seconds so the app window can load first
                await Task.Delay(4000);

                try
                {
                    // Query update check endpoint
                    var result = await Services.UpdateService.CheckForUpdatesAsync("https://vpn-updates.example");
                    // Nothing happens when the service returns null or reports no newer version.
                    if (result != null && result.HasUpdate)
                    {
                        // StageAsync reports whether an install was started; the user is asked
                        // only when it was not.
                        bool installStarted = await Services.AutomaticUpdates.StageAsync(this, result);
                        if (!installStarted)
                        {
                            // Show dialog prompt on the UI thread
                            MainWindowInstance?.DispatcherQueue.TryEnqueue(async () =>
                            {
                                var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                                {
                                    Title = result.Mandatory 
                                        ? $"Обязательное критическое обновление v{result.LatestVersion}" 
                                        : $"Доступно обновление v{result.LatestVersion}",
                                    Content = result.Mandatory
                                        ? $"Данное обновление является обязательным для продолжения работы.\n\nСписок изменений:\n{result.Changelog}"
                                        : $"Новая версия PeldaRel уже доступна!\n\nСписок изменений:\n{result.Changelog}\n\nВы хотите перейти в настройки и установить обновление?",
                                    PrimaryButtonText = result.Mandatory ? "Обновить" : "Перейти",
                                    CloseButtonText = result.Mandatory ? "Выход" : "Позже",
                                    XamlRoot = MainWindowInstance!.Content.XamlRoot
                                };

                                var res = await dialog.ShowAsync();
                                // Primary opens the settings page with this result so the user can
                                // install from there.
                                if (res == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
                                {
                                    if (MainWindowInstance is MainWindow mw)
                                        mw.NavigateToSettingsPage(result);
                                }
                                else if (result.Mandatory)
                                {
                                    // For a mandatory update, any answer other than Primary closes
                                    // the app; for an optional one the dialog just closes.
                                    Microsoft.UI.Xaml.Application.Current.Exit();
                                }
                            });
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        public void LoadSettings()
        {
            try
            {
                var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo");
                var settingsPath = Path.Combine(appDir, SettingsFilename);
                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath);
                    // Keys missing from the file keep AppSettingsData's initial values, for
                    // example ManageDnsSettings and AutoUpdateCheck stay true.
                    var data = JsonSerializer.Deserialize<AppSettingsData>(json);
                    if (data != null)
                    {
                        AutostartEnabled = data.AutostartEnabled;
                        MinimizeToTray = data.MinimizeToTray;
                        StartMinimized = data.StartMinimized;
                        ManageDnsSettings = data.ManageDnsSettings;
                        XboxDnsEnabled = data.XboxDnsEnabled;
                        AutoUpdateCheck = data.AutoUpdateCheck;
                        AutoConnectToLastLocation = data.AutoConnectToLastLocation;
                        return;
                    }
                }
            }
            catch { }

            // Fallback for a missing, unreadable or null settings file; these match the
            // properties' initial values.
            AutostartEnabled = false;
            MinimizeToTray = true;
            StartMinimized = false;
            ManageDnsSettings = true;
            AutoUpdateCheck = true;
            AutoConnectToLastLocation = false;
        }

        public void SaveSettings()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appDir = Path.Combine(localAppData, "FenteTo");
                if (!Directory.Exists(appDir)) Directory.CreateDirectory(appDir);

                var settingsPath = Path.Combine(appDir, SettingsFilename);
                // Every property that LoadSettings reads is copied here, so a save followed by a
                // load gives back the same values.
                var data = new AppSettingsData
                {
                    AutostartEnabled = this.AutostartEnabled,
                    MinimizeToTray = this.MinimizeToTray,
                    StartMinimized = this.StartMinimized,
                    ManageDnsSettings = this.ManageDnsSettings,
                    XboxDnsEnabled = this.XboxDnsEnabled,
                    AutoUpdateCheck = this.AutoUpdateCheck,
                    AutoConnectToLastLocation = this.AutoConnectToLastLocation
                };

                var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                // Overwrites the whole file each time; a failed write is ignored and the in-memory
                // values stay as they are.
                File.WriteAllText(settingsPath, json);
            }
            catch { }
        }

        public void SaveCachedServers(List<Services.VpnServer> servers)
        {
            try
            {
                // A copy is stored, so later changes to the caller's list don't alter
                // CachedServers.
                this.CachedServers = new List<Services.VpnServer>(servers);

                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appDir = Path.Combine(localAppData, "FenteTo");
                if (!Directory.Exists(appDir)) Directory.CreateDirectory(appDir);

                var serversPath = Path.Combine(appDir, ServersCacheFilename);
                var json = JsonSerializer.Serialize(servers, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(serversPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Used only from the constructor and OnLaunched, and must not throw itself, since the
        /// original exception is rethrown right after.
        /// </summary>
        private static void WriteCrashLog(string context, Exception ex)
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appDir = Path.Combine(localAppData, "FenteTo");
                if (!Directory.Exists(appDir)) Directory.CreateDirectory(appDir);

                var logPath = Path.Combine(appDir, "crash_log.txt");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"--- CRASH IN {context.ToUpper()} ---");
                sb.AppendLine($"Exception Type: {ex.GetType().FullName}");
                sb.AppendLine($"Message: {ex.Message}");
                sb.AppendLine($"StackTrace:\n{ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    sb.AppendLine($"Inner Exception: {ex.InnerException.GetType().FullName}");
                    sb.AppendLine($"Inner Message: {ex.InnerException.Message}");
                    sb.AppendLine($"Inner StackTrace:\n{ex.InnerException.StackTrace}");
                }
                // WriteAllText replaces the file, so only the most recent crash is kept.
                File.WriteAllText(logPath, sb.ToString());
            }
            catch { }
        }

        public void LoadSplitTunnelingConfig()
        {
            try
            {
                var configFile = GetConfigFilePath();
                if (File.Exists(configFile))
                {
                    var json = File.ReadAllText(configFile);
                    var data = System.Text.Json.JsonSerializer.Deserialize<SplitTunnelingSaveData>(json);
                    if (data != null)
                    {
                        SplitTunnelingEnabled = data.Enabled;
                        SplitTunnelingMode = data.Mode;
                        // An explicit null Apps value in the file becomes an empty list, so
                        // SplitTunnelingApps is never null after a successful load.
                        SplitTunnelingApps = data.Apps ?? new List<string>();
                        return;
                    }
                }
            }
            catch (Exception) { }

            SplitTunnelingEnabled = false;
            SplitTunnelingMode = "ProxySelected";
            // Default app list used only when no usable config file exists; an empty saved list is
            // kept as empty.
            SplitTunnelingApps = new List<string> { "chrome.exe", "firefox.exe", "telegram.exe" };
        }

        public void SaveSplitTunnelingConfig()
        {
            try
            {
                var configFile = GetConfigFilePath();
                // Apps is the same list instance as SplitTunnelingApps, serialized as it stands at
                // the moment of saving.
                var data = new SplitTunnelingSaveData
                {
                    Enabled = this.SplitTunnelingEnabled,
                    Mode = this.SplitTunnelingMode,
                    Apps = this.SplitTunnelingApps
                };
                var json = System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(configFile, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Both LoadSplitTunnelingConfig and SaveSplitTunnelingConfig use this path, so they agree
        /// on where the file is.
        /// </summary>
        private string GetConfigFilePath()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appDir = Path.Combine(localAppData, "FenteTo");
                if (!Directory.Exists(appDir)) Directory.CreateDirectory(appDir);
                return Path.Combine(appDir, SplitConfigFilename);
            }
            catch
            {
                // If local app data can't be resolved or created, the config goes next to the
                // executable instead.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SplitConfigFilename);
            }
        }
    }

    /// <summary>
    /// JSON shape of split_config.json; the initializers apply when a key is missing from the file.
    /// </summary>
    public class SplitTunnelingSaveData
    {
        public bool Enabled { get; set; }
        public string Mode { get; set; } = "ProxySelected";
        public List<string> Apps { get; set; } = new List<string>();
    }

    /// <summary>
    /// JSON shape of app_settings.json; ManageDnsSettings and AutoUpdateCheck default to true, the
    /// others to false.
    /// </summary>
    public class AppSettingsData
    {
        public bool AutostartEnabled { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool StartMinimized { get; set; }
        public bool ManageDnsSettings { get; set; } = true;
        public bool XboxDnsEnabled { get; set; }
        public bool AutoUpdateCheck { get; set; } = true;
        public bool AutoConnectToLastLocation { get; set; }
    }
}
