/*
 * Backs a debug page that shows the live core log and the API traffic log, lets admins import test
 * server links, and runs command-line diagnostics for tunnel configurations. Log sources raise
 * events that only mark a dirty flag. A 250 ms dispatcher timer started on Loaded rebuilds a view
 * when its flag is set, and Unloaded removes the timer, the event subscriptions and any running
 * helper. Each diagnostic button clears the on-screen log, checks the network adapters and DNS,
 * writes a test config into the core folder and starts a helper through
 * RunDiagnosticProcessWithRealtimeReadAsync. The helper's output lines pass through AppendDiagLog
 * to both the screen and a log file, and the helper and its cancellation source are kept in two
 * fields that StopActiveDiagnostic and every new run reset.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Principal;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using PeldaRel.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PeldaRel.Views
{
    public sealed partial class DebugPage : Page
    {
        /// <summary>
        /// Created on each Loaded, then stopped and dropped on Unloaded. Its tick is the only place
        /// where the dirty flags lead to a refresh.
        /// </summary>
        private Microsoft.UI.Dispatching.DispatcherQueueTimer? _logRefreshTimer;
        /// <summary>
        /// Set by the core log event and cleared by the timer tick just before it refreshes. It is
        /// volatile because the writer and the reader need not run on the same thread.
        /// </summary>
        private volatile bool _coreLogsDirty;
        /// <summary>
        /// Same role as the core flag, for the API log store.
        /// </summary>
        private volatile bool _apiLogsDirty;
        /// <summary>
        /// Bumped by every Loaded and every Unloaded. An async Loaded compares its captured value
        /// after the profile await. Example: Loaded captures 1 and Unloaded makes it 2, so the
        /// resumed Loaded returns without subscribing or starting a timer.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// A single instance that serves as the list's ItemsSource. RefreshApiLogs clears and
        /// refills it instead of creating a new collection.
        /// </summary>
        private readonly ObservableCollection<ApiLogViewModel> _apiLogsList = new ObservableCollection<ApiLogViewModel>();
        /// <summary>
        /// The helper started by the current diagnostic, or null. StopActiveDiagnostic kills and
        /// disposes it.
        /// </summary>
        private Process? _diagProcess;
        /// <summary>
        /// Cancellation source of the current diagnostic run. A finishing run compares it by
        /// reference to learn whether it is still the current one.
        /// </summary>
        private System.Threading.CancellationTokenSource? _diagCts;
        /// <summary>
        /// Serialises appends to the diagnostic log file, because output lines and error lines
        /// arrive through separate callbacks.
        /// </summary>
        private readonly object _diagLogFileLock = new object();

        public DebugPage()
        {
            this.InitializeComponent();
            // Setup and teardown sit in these handlers and not in the constructor, so every Loaded
            // is paired with an Unloaded that undoes its subscriptions and timer.
            this.Loaded += DebugPage_Loaded;
            this.Unloaded += DebugPage_Unloaded;
        }

        private async void DebugPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Captures this load's generation for the check that follows the profile await.
            var gen = ++_loadGeneration;
            var app = (App)Microsoft.UI.Xaml.Application.Current;
            var client = app.ApiClient;
            bool isAdmin = false;

            // The cached profile avoids a network call. Otherwise the profile is fetched, and any
            // failure leaves isAdmin false, which hides the admin tabs.
            if (client.CachedProfile != null)
            {
                isAdmin = client.CachedProfile.IsAdmin;
            }
            else
            {
                try
                {
                    var profile = await client.GetProfileAsync();
                    isAdmin = profile.IsAdmin;
                }
                catch { }
            }

            // Stops here if Unloaded or another Loaded ran during the await, so no handler or
            // timer is left attached to a page that is no longer shown.
            if (gen != _loadGeneration) return;
            // Non-admins lose the API log, test link and diagnostics tabs. The Contains checks
            // make the removal harmless when a later Loaded finds the tabs already gone.
            if (!isAdmin)
            {
                if (DebugPivot.Items.Contains(ApiLogsPivot)) DebugPivot.Items.Remove(ApiLogsPivot);
                if (DebugPivot.Items.Contains(TestLinksPivot)) DebugPivot.Items.Remove(TestLinksPivot);
                if (DebugPivot.Items.Contains(DiagnosticsPivot)) DebugPivot.Items.Remove(DiagnosticsPivot);
            }

            // These are static events that hold a reference to this page's handlers, so Unloaded
            // must unsubscribe them or the page would stay reachable after it leaves.
            VpnManager.CoreLogsUpdated += VpnManager_CoreLogsUpdated;
            FenteToClient.ApiLogsUpdated += FenteToClient_ApiLogsUpdated;

            // The timer comes from the page's own dispatcher queue, so its ticks run on the UI
            // thread and can touch controls. Each log is refreshed at most four times a second.
            _logRefreshTimer = this.DispatcherQueue.CreateTimer();
            _logRefreshTimer.Interval = TimeSpan.FromMilliseconds(250);
            _logRefreshTimer.Tick += LogRefreshTimer_Tick;
            _logRefreshTimer.Start();

            // Fills both views at once, without waiting for the first update event.
            RefreshCoreLogs();
            RefreshApiLogs();
        }

        private void DebugPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Invalidates any Loaded that is still awaiting its profile.
            _loadGeneration++;
            VpnManager.CoreLogsUpdated -= VpnManager_CoreLogsUpdated;
            FenteToClient.ApiLogsUpdated -= FenteToClient_ApiLogsUpdated;
            if (_logRefreshTimer != null)
            {
                _logRefreshTimer.Stop();
                _logRefreshTimer = null;
            }
            // Kills a running diagnostic helper so it does not outlive the page.
            StopActiveDiagnostic();
        }

        private void VpnManager_CoreLogsUpdated(object? sender, EventArgs e)
        {
            // Only marks the log as stale. The next timer tick does the UI work, so a burst of
            // updates collapses into one refresh.
            _coreLogsDirty = true;
        }

        private void FenteToClient_ApiLogsUpdated(object? sender, EventArgs e)
        {
            _apiLogsDirty = true;
        }

        private void LogRefreshTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
        {
            // Each flag is cleared before its refresh. An update that arrives during the refresh
            // sets the flag again and is picked up on the next tick instead of being lost.
            if (_coreLogsDirty)
            {
                _coreLogsDirty = false;
                RefreshCoreLogs();
            }
            if (_apiLogsDirty)
            {
                _apiLogsDirty = false;
                RefreshApiLogs();
            }
        }

        /// <summary>
        /// Copies the shared list while holding a lock on it, then builds the text outside the
        /// lock, so the lock is held only for the copy.
        /// </summary>
        private void RefreshCoreLogs()
        {
            List<string> logsSnapshot;
            lock (VpnManager.CoreLogs)
            {
                logsSnapshot = new List<string>(VpnManager.CoreLogs);
            }

            var sb = new System.Text.StringBuilder();
            foreach (var log in logsSnapshot)
            {
                sb.AppendLine(log);
            }
            var newText = sb.ToString();
            // Assigns and scrolls only when the text changed, so an idle tick keeps the reader's
            // scroll position. On a change it jumps to the bottom so the newest line is visible.
            if (CoreLogsTextBox.Text != newText)
            {
                CoreLogsTextBox.Text = newText;
                CoreLogsScrollViewer.ChangeView(null, CoreLogsScrollViewer.ScrollableHeight, null);
            }
        }

        /// <summary>
        /// Takes a snapshot under the store's lock, then rebuilds the view models newest first by
        /// Timestamp.
        /// </summary>
        private void RefreshApiLogs()
        {
            List<ApiLogEntry> logsSnapshot;
            lock (FenteToClient.ApiLogs)
            {
                logsSnapshot = new List<ApiLogEntry>(FenteToClient.ApiLogs);
            }

            // A full rebuild: every refresh replaces all the view models, with no incremental diff
            // against the previous contents.
            _apiLogsList.Clear();
            var orderedLogs = logsSnapshot.OrderByDescending(x => x.Timestamp);

            foreach (var log in orderedLogs)
            {
                _apiLogsList.Add(new ApiLogViewModel(log));
            }
            // Assigns the same collection instance each time. Later changes reach the list through
            // the collection's change notifications.
            ApiLogsListView.ItemsSource = _apiLogsList;
        }

        /// <summary>
        /// Fills the detail panel from the selected entry. A null selection, for example after the
        /// collection is cleared, hides the panel.
        /// </summary>
        private void ApiLogsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ApiLogsListView.SelectedItem is ApiLogViewModel selected)
            {
                ApiDetailPanel.Visibility = Visibility.Visible;
                DetailUrlText.Text = $"{selected.Method} {selected.Entry.Url}";
                // A status code of zero or less means no HTTP response was recorded, so an error
                // or timeout label is shown. Example: 404 shows "404 Not Found", and 418 shows
                // "418 " with an empty phrase.
                DetailStatusText.Text = selected.Entry.StatusCode > 0 
                    ? $"{selected.Entry.StatusCode} {GetStatusPhrase(selected.Entry.StatusCode)}" 
                    : "ERROR / TIMEOUT";
                DetailStatusText.Foreground = selected.StatusCodeColorBrush;

                // Request Body (Pretty printed JSON)
                DetailRequestText.Text = PrettifyJson(selected.Entry.RequestBody);

                // Response Body (Pretty printed JSON)
                if (!string.IsNullOrEmpty(selected.Entry.Error))
                {
                    // A recorded exception replaces the response body and is shown in red.
                    // Otherwise the body is pretty printed in blue.
                    DetailResponseText.Text = "System Exception:\n" + selected.Entry.Error;
                    DetailResponseText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 69, 58)); // red
                }
                else
                {
                    DetailResponseText.Text = PrettifyJson(selected.Entry.ResponseBody);
                    DetailResponseText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 90, 200, 250)); // Blue
                }
            }
            else
            {
                ApiDetailPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Maps only eight common codes. Any other code gives an empty phrase.
        /// </summary>
        private string GetStatusPhrase(int statusCode)
        {
            switch (statusCode)
            {
                case 200: return "OK";
                case 201: return "Created";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 500: return "Internal Server Error";
                default: return "";
            }
        }

        /// <summary>
        /// Parses the text and serialises it again with indentation. Input that is not valid JSON
        /// comes back unchanged, and null or empty input gives an empty string. Example: {"a":1}
        /// becomes a three-line indented object.
        /// </summary>
        private string PrettifyJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return "";
            try
            {
                using var doc = JsonDocument.Parse(json);
                return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                return json;
            }
        }

        /// <summary>
        /// Clears both shared stores under their locks and refreshes them directly instead of
        /// waiting for the timer. It also hides the detail panel, whose entry no longer exists.
        /// </summary>
        private void ClearLogsButton_Click(object sender, RoutedEventArgs e)
        {
            lock (VpnManager.CoreLogs)
            {
                VpnManager.CoreLogs.Clear();
            }
            lock (FenteToClient.ApiLogs)
            {
                FenteToClient.ApiLogs.Clear();
            }
            RefreshCoreLogs();
            RefreshApiLogs();
            ApiDetailPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a plain-text report of both logs for the clipboard. Unlike the list view, API
        /// entries keep their stored order and use each entry's FormattedText.
        /// </summary>
        private void CopyLogsButton_Click(object sender, RoutedEventArgs e)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== SYSTEM DEBUG LOGS ===");
            sb.AppendLine($"Generated At: {DateTime.Now}");
            sb.AppendLine();

            sb.AppendLine("--- CORE VPN LOGS ---");
            // Enumerates under the lock instead of copying first, so writers that take the same
            // lock wait for the whole loop.
            lock (VpnManager.CoreLogs)
            {
                foreach (var log in VpnManager.CoreLogs)
                {
                    sb.AppendLine(log);
                }
            }
            sb.AppendLine();

            sb.AppendLine("--- API TRAFFIC LOGS ---");
            lock (FenteToClient.ApiLogs)
            {
                foreach (var log in FenteToClient.ApiLogs)
                {
                    sb.AppendLine(log.FormattedText);
                }
            }

            // Packages the report text as a copy operation and places it on the system clipboard.
            var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage
            {
                RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
            };
            dataPackage.SetText(sb.ToString());
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
        }

        /// <summary>
        /// Creates the app data folder when it is missing so the launcher has something to open.
        /// Every error, including a failed launch, is swallowed.
        /// </summary>
        private async void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo");
                if (!Directory.Exists(dataDir))
                {
                    Directory.CreateDirectory(dataDir);
                }
                // Builds a Uri from the absolute local path, which gives a file URI for the
                // launcher to open.
                await Windows.System.Launcher.LaunchUriAsync(new Uri(dataDir));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Imports up to three links into the cached server list. A link is added only when
        /// SubParser returns a server and no cached server has the same RawUri.
        /// </summary>
        private void AddTestLinksButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int added = 0;
                var app = (App)Microsoft.UI.Xaml.Application.Current;
                // Works on a copy, so the app's list changes only through SaveCachedServers.
                var cachedServers = new List<VpnServer>(app.CachedServers);

                var links = new[] { NaiveProxyLinkInput.Text.Trim(), TrustTunnelLinkInput.Text.Trim(), AmneziaWgLinkInput.Text.Trim() };
                foreach (var link in links)
                {
                    if (!string.IsNullOrEmpty(link))
                    {
                        var parsed = SubParser.ParseUri(link);
                        if (parsed != null)
                        {
                            // New entries go into the same list that is checked here, so repeated
                            // inputs count once. Example: the same link in all three fields gives
                            // added = 1.
                            if (!cachedServers.Any(s => s.RawUri == parsed.RawUri))
                            {
                                cachedServers.Add(parsed);
                                added++;
                            }
                        }
                    }
                }

                // Nothing is saved unless a server was added. The status text turns green on
                // success, orange when nothing was new or every field was empty, and red when an
                // exception occurs.
                if (added > 0)
                {
                    app.SaveCachedServers(cachedServers);
                    TestLinksStatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 48, 209, 88));
                    TestLinksStatusText.Text = $"Успешно добавлено {added} новых серверов в кэш!";
                }
                else
                {
                    TestLinksStatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 149, 0));
                    TestLinksStatusText.Text = "Серверы уже были добавлены ранее или ссылки пусты.";
                }
            }
            catch (Exception ex)
            {
                TestLinksStatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 69, 58));
                TestLinksStatusText.Text = "Ошибка импорта: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the diagnostic log path inside the app data folder and creates the folder when
        /// needed. On any error it returns an empty string, which both callers check before
        /// writing.
        /// </summary>
        private string GetDiagLogFilePath()
        {
            try
            {
                var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dataDir = Path.Combine(baseDir, "FenteTo");
                if (!Directory.Exists(dataDir))
                {
                    Directory.CreateDirectory(dataDir);
                }
                return Path.Combine(dataDir, "vpn_diagnostic_logs.txt");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Clears only the on-screen log. The file keeps past runs and gets a separator banner
        /// appended, so runs are marked off but never deleted.
        /// </summary>
        private void ClearDiagLog()
        {
            DiagTextBox.Text = "";
            try
            {
                var filePath = GetDiagLogFilePath();
                if (!string.IsNullOrEmpty(filePath))
                {
                    File.AppendAllText(filePath, Environment.NewLine + "==========================================" + Environment.NewLine + "=== НАЧАЛО НОВОГО ТЕСТА ===" + Environment.NewLine + "==========================================" + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// May be called from process output threads. The UI update is queued onto the dispatcher,
        /// while the file append runs on the caller's thread, one thread at a time.
        /// </summary>
        private void AppendDiagLog(string text)
        {
            // The timestamp is taken when the line is logged, not when the dispatcher later shows
            // it.
            string logLine = $"[{DateTime.Now:HH:mm:ss}] {text}";
            // The text box update runs later on the UI thread, while the file append below happens
            // right away on the calling thread.
            DispatcherQueue.TryEnqueue(() =>
            {
                // Appends to the whole Text, then scrolls to the end so the newest line is
                // visible.
                DiagTextBox.Text += logLine + "\r\n";
                DiagScrollViewer.ChangeView(null, DiagScrollViewer.ScrollableHeight, null);
            });
            try
            {
                var filePath = GetDiagLogFilePath();
                if (!string.IsNullOrEmpty(filePath))
                {
                    lock (_diagLogFileLock) File.AppendAllText(filePath, logLine + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// Can be called when nothing is running, because both fields are null-checked and any
        /// error from Cancel, Kill or Dispose is swallowed.
        /// </summary>
        private void StopActiveDiagnostic()
        {
            try
            {
                if (_diagCts != null)
                {
                    // Cancelling before the kill wakes the polling loop of the running method,
                    // whose delay then throws OperationCanceledException.
                    _diagCts.Cancel();
                    _diagCts.Dispose();
                    _diagCts = null;
                }

                // Kill(true) also ends child processes. _diagProcess is disposed and set to null
                // even if the process already exited.
                if (_diagProcess != null && !_diagProcess.HasExited)
                {
                    _diagProcess.Kill(true);
                }
                _diagProcess?.Dispose();
                _diagProcess = null;
            }
            catch { }
        }

        /// <summary>
        /// Returns false when the helper was not found, failed, or was stopped before it exited.
        /// </summary>
        private async Task<bool> RunDiagnosticProcessWithRealtimeReadAsync(string exePath, string args, string workingDir, string? argsForLog = null)
        {
            // Ends any earlier helper before this one starts.
            StopActiveDiagnostic();
            // The source is kept in a local as well as the field, so the finally block can tell
            // whether a later run has replaced this one.
            var cts = _diagCts = new System.Threading.CancellationTokenSource();
            var token = _diagCts.Token;

            // These lines are logged before the file check, so a missing helper still shows its
            // intended arguments. argsForLog lets callers log a masked copy of secret arguments.
            AppendDiagLog("=== ЗАПУСК ПРОЦЕССА: " + Path.GetFileName(exePath) + " ===");
            AppendDiagLog("Рабочая директория: " + workingDir);
            AppendDiagLog("Аргументы: " + (argsForLog ?? args));

            try
            {
                if (!File.Exists(exePath))
                {
                    AppendDiagLog("[ОШИБКА] Файл " + exePath + " не найден!");
                    return false;
                }

                // Output and error are redirected, and no shell or window is used, so every line
                // reaches the handlers below.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = args,
                    WorkingDirectory = workingDir,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // This environment variable asks Windows to run the helper with the caller's
                // rights instead of prompting for elevation.
                psi.Environment["__COMPAT_LAYER"] = "RunAsInvoker";

                _diagProcess = new Process { StartInfo = psi };

                // A null Data value marks the end of a stream and is skipped. Every other line is
                // logged with its stream tag, from a thread other than the UI thread.
                _diagProcess.OutputDataReceived += (s, e) => { if (e.Data != null) AppendDiagLog("[OUTPUT] " + e.Data); };
                _diagProcess.ErrorDataReceived += (s, e) => { if (e.Data != null) AppendDiagLog("[ERR] " + e.Data); };

                _diagProcess.Start();
                // Asynchronous reading can begin only after Start. The handlers above then receive
                // each line as it arrives.
                _diagProcess.BeginOutputReadLine();
                _diagProcess.BeginErrorReadLine();

                // Polls every 500 ms instead of awaiting exit, so a stop request ends the wait at
                // once through the token. Example: a helper that exits after 1.2 s is noticed on
                // the third check, about 1.5 s in.
                while (!token.IsCancellationRequested && !_diagProcess.HasExited)
                {
                    await Task.Delay(500, token);
                }

                if (_diagProcess.HasExited)
                {
                    // The exit code is only logged. A nonzero code does not by itself make the
                    // result false.
                    AppendDiagLog($"Процесс завершился с кодом: {_diagProcess.ExitCode}");
                }
                // True when the helper exited on its own, false when the wait ended because of
                // cancellation.
                return !token.IsCancellationRequested;
            }
            catch (OperationCanceledException)
            {
                // Reached when the delay is cancelled, either by the stop button or by a newer
                // run.
                AppendDiagLog("Тестирование прервано пользователем.");
                return false;
            }
            catch (Exception ex)
            {
                AppendDiagLog("[ОШИБКА] Сбой при работе процесса: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit path. A later run also calls this first, so only one helper
                // runs at a time; a run that a later one replaced leaves that run's helper alone.
                if (_diagCts == cts) StopActiveDiagnostic();
            }
        }

        /// <summary>
        /// Logs the system resolver's answer and a DNS-over-HTTPS answer for the same host one
        /// after the other, so a local resolver that rewrites answers shows up as a mismatch. Each
        /// lookup fails on its own and only logs its error.
        /// </summary>
        private async Task RunDnsComparisonAsync(string host)
        {
            AppendDiagLog("=== СРАВНЕНИЕ DNS РЕЗОЛВА ДЛЯ '" + host + "' ===");
            try
            {
                var sysIps = await Dns.GetHostAddressesAsync(host);
                AppendDiagLog("[Системный DNS] Адреса: " + string.Join(", ", sysIps.Select(a => a.ToString())));
                if (sysIps.Any(a => a.ToString().StartsWith("198.18.") || a.ToString().StartsWith("198.19.")))
                {
                    AppendDiagLog("[ВНИМАНИЕ] Возвращен фейковый IP (Meta Tunnel / Clash перехватывает DNS!).");
                }
            }
            catch (Exception ex)
            {
                AppendDiagLog("[Системный DNS] Ошибка: " + ex.Message);
            }

            // DoH
            try
            {
                // Queries a public DNS-over-HTTPS resolver, which bypasses the local DNS path. The
                // accept header selects the JSON answer format.
                using var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("accept", "application/dns-json");
                var respJson = await httpClient.GetStringAsync("https://cloudflare-dns.com/dns-query?name=" + Uri.EscapeDataString(host) + "&type=A");
                using var doc = JsonDocument.Parse(respJson);
                var answers = new List<string>();
                if (doc.RootElement.TryGetProperty("Answer", out var ans))
                {
                    foreach (var answer in ans.EnumerateArray())
                    {
                        // Only A records, DNS type 1, are listed, so CNAME and other answer types
                        // are skipped. A reply without Answer logs an empty list.
                        if (answer.TryGetProperty("type", out var type) && type.GetInt32() == 1 && answer.TryGetProperty("data", out var data))
                        {
                            answers.Add(data.GetString() ?? "");
                        }
                    }
                }
                AppendDiagLog("[DoH (Cloudflare)] Реальные IP адреса: " + string.Join(", ", answers));
            }
            catch (Exception ex)
            {
                AppendDiagLog("[DoH (Cloudflare)] Ошибка DoH: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs in this order: a fresh log, the adapter check, the link parse, the DNS comparison,
        /// decoding of the embedded config, writing a test config and running the proxy helper. An
        /// empty or unparsable link stops early with a message.
        /// </summary>
        private async void RunAwgDiagnosticButton_Click(object sender, RoutedEventArgs e)
        {
            ClearDiagLog();
            CheckClashMetaInterface();
            var link = AmneziaWgLinkInput.Text.Trim();
            if (string.IsNullOrEmpty(link))
            {
                AppendDiagLog("Пожалуйста, введите ссылку AmneziaWG в поле ввода на вкладке 'Тест ссылок'.");
                return;
            }

            var server = SubParser.ParseUri(link);
            if (server == null)
            {
                AppendDiagLog("Не удалось разобрать ссылку AmneziaWG.");
                return;
            }

            await RunDnsComparisonAsync(server.Host);

            AppendDiagLog("Декодирование и парсинг AmneziaWG конфигурации...");
            try
            {
                string content;
                // The payload is the text after the first '?', or the text from the seventh
                // character when there is no '?'. Anything after '#' is dropped.
                int qIdx = link.IndexOf('?');
                if (qIdx != -1) content = link.Substring(qIdx + 1);
                else content = link.Substring(6);

                int hIdx = content.IndexOf('#');
                if (hIdx != -1) content = content.Substring(0, hIdx);

                // Converts the URL-safe alphabet to standard base64 and pads to a multiple of
                // four. Example: a 10-character payload gets two '=' and becomes 12 characters.
                string b64 = content.Replace('-', '+').Replace('_', '/');
                while (b64.Length % 4 != 0) b64 += "=";
                var bytes = Convert.FromBase64String(b64);

                // The first four decoded bytes are skipped and two more by the stream offset, and
                // the rest is read as raw deflate data. Fewer than four decoded bytes makes the
                // array size negative, which throws and ends in the outer catch.
                var rawBytes = new byte[bytes.Length - 4];
                Array.Copy(bytes, 4, rawBytes, 0, rawBytes.Length);

                int offset = 2;
                string json = "";
                using (var ms = new MemoryStream(rawBytes, offset, rawBytes.Length - offset))
                using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (var sr = new StreamReader(ds, System.Text.Encoding.UTF8))
                {
                    json = sr.ReadToEnd();
                }
                AppendDiagLog("Успешно распакован JSON-конфиг AmneziaWG.");

                // Every value starts empty, so a missing key just leaves out its line in the
                // generated config.
                string privKey = "", clientIp = "", serverPub = "", presharedKey = "", endpointHost = "", jc = "", jmin = "", jmax = "", s1 = "", s2 = "", s3 = "", s4 = "", h1 = "", h2 = "", h3 = "", h4 = "", i1 = "";
                // The port used when the config names none.
                int endpointPort = 51820;

                using var doc = JsonDocument.Parse(json);
                // Every key below is read from the element this returns. The returned disposable
                // is released when the method ends.
                using var elDoc = SubParser.GetActiveAmneziaElement(doc, out var el);

                // Each key tries one name and then an alternative, because JsonElement lookups are
                // case and spelling sensitive. A null value or a missing key gives an empty
                // string.
                privKey = (el.TryGetProperty("client_priv_key", out var pk1) ? pk1.GetString() : el.TryGetProperty("private_key", out var pk2) ? pk2.GetString() : "") ?? "";
                clientIp = (el.TryGetProperty("client_ip", out var clientIpProp) ? clientIpProp.GetString() : el.TryGetProperty("address", out var ipProp) ? ipProp.GetString() : "") ?? "";
                serverPub = (el.TryGetProperty("server_pub_key", out var spk) ? spk.GetString() : el.TryGetProperty("public_key", out var spk2) ? spk2.GetString() : "") ?? "";
                presharedKey = (el.TryGetProperty("psk_key", out var psk) ? psk.GetString() : el.TryGetProperty("preshared_key", out var psk2) ? psk2.GetString() : "") ?? "";

                // server_address holds host and port separated by a colon. Example:
                // "vpn.example.com:1234" gives that host and 1234. A non-numeric port makes
                // TryParse store 0, which is later replaced by the link's port.
                if (el.TryGetProperty("server_address", out var sAddr))
                {
                    string addrStr = sAddr.GetString() ?? "";
                    var parts = addrStr.Split(':');
                    endpointHost = parts[0];
                    if (parts.Length > 1) int.TryParse(parts[1], out endpointPort);
                }
                else
                {
                    // Without server_address, the host comes from the first of three names that is
                    // non-empty. The port may be a JSON number or a numeric string.
                    endpointHost = (el.TryGetProperty("host", out var hostProp) ? hostProp.GetString() : "") ?? "";
                    if (string.IsNullOrEmpty(endpointHost) && el.TryGetProperty("hostName", out var hostNameProp)) endpointHost = hostNameProp.GetString() ?? "";
                    if (string.IsNullOrEmpty(endpointHost) && el.TryGetProperty("host_name", out var hostNameProp2)) endpointHost = hostNameProp2.GetString() ?? "";
                    if (el.TryGetProperty("port", out var p))
                    {
                        if (p.ValueKind == JsonValueKind.Number) endpointPort = p.GetInt32();
                        else int.TryParse(p.GetString() ?? "", out endpointPort);
                    }
                }

                // ToString accepts both number and string values. CleanDiagAwgVal keeps the part
                // before a dash, so "3-10" becomes "3". The capitalised name is tried first.
                jc = CleanDiagAwgVal(el.TryGetProperty("Jc", out var jcVar) ? jcVar.ToString() : el.TryGetProperty("jc", out var jcVar2) ? jcVar2.ToString() : "");
                jmin = CleanDiagAwgVal(el.TryGetProperty("Jmin", out var jminVar) ? jminVar.ToString() : el.TryGetProperty("jmin", out var jminVar2) ? jminVar2.ToString() : "");
                jmax = CleanDiagAwgVal(el.TryGetProperty("Jmax", out var jmaxVar) ? jmaxVar.ToString() : el.TryGetProperty("jmax", out var jmaxVar2) ? jmaxVar2.ToString() : "");
                s1 = CleanDiagAwgVal(el.TryGetProperty("S1", out var s1Var) ? s1Var.ToString() : el.TryGetProperty("s1", out var s1Var2) ? s1Var2.ToString() : "");
                s2 = CleanDiagAwgVal(el.TryGetProperty("S2", out var s2Var) ? s2Var.ToString() : el.TryGetProperty("s2", out var s2Var2) ? s2Var2.ToString() : "");
                s3 = CleanDiagAwgVal(el.TryGetProperty("S3", out var s3Var) ? s3Var.ToString() : el.TryGetProperty("s3", out var s3Var2) ? s3Var2.ToString() : "");
                s4 = CleanDiagAwgVal(el.TryGetProperty("S4", out var s4Var) ? s4Var.ToString() : el.TryGetProperty("s4", out var s4Var2) ? s4Var2.ToString() : "");
                // H values are only trimmed, so a range such as "100-200" is passed on whole.
                h1 = (el.TryGetProperty("H1", out var h1Var) ? h1Var.ToString() : el.TryGetProperty("h1", out var h1Var2) ? h1Var2.ToString() : "").Trim();
                h2 = (el.TryGetProperty("H2", out var h2Var) ? h2Var.ToString() : el.TryGetProperty("h2", out var h2Var2) ? h2Var2.ToString() : "").Trim();
                h3 = (el.TryGetProperty("H3", out var h3Var) ? h3Var.ToString() : el.TryGetProperty("h3", out var h3Var2) ? h3Var2.ToString() : "").Trim();
                h4 = (el.TryGetProperty("H4", out var h4Var) ? h4Var.ToString() : el.TryGetProperty("h4", out var h4Var2) ? h4Var2.ToString() : "").Trim();
                // I1 is read with GetString, so it must be a JSON string or null. Any other kind
                // throws and ends in the outer catch.
                i1 = (el.TryGetProperty("I1", out var i1Var) ? i1Var.GetString() : el.TryGetProperty("i1", out var i1Var2) ? i1Var2.GetString() : "") ?? "";

                var coreDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo", "Core");
                // When running as admin, firewall rules are added before the helper starts.
                AddFirewallRules(coreDir);

                // Falls back to the link's host. A port of zero, including one left by a failed
                // parse, becomes the link's port.
                string resolvedAwgHost = !string.IsNullOrEmpty(endpointHost) ? endpointHost : server.Host;
                if (endpointPort == 0) endpointPort = server.Port;

                // DNS-over-HTTPS is used only for names, and an IP literal is used as it is. The
                // first A record wins, and any failure keeps the name.
                if (!string.IsNullOrEmpty(resolvedAwgHost) && !IPAddress.TryParse(resolvedAwgHost, out _))
                {
                    try
                    {
                        using var dohClient = new HttpClient();
                        dohClient.DefaultRequestHeaders.Add("accept", "application/dns-json");
                        var respJson = await dohClient.GetStringAsync("https://cloudflare-dns.com/dns-query?name=" + Uri.EscapeDataString(resolvedAwgHost) + "&type=A");
                        using var dohDoc = JsonDocument.Parse(respJson);
                        if (dohDoc.RootElement.TryGetProperty("Answer", out var ansArr))
                        {
                            foreach (var ans in ansArr.EnumerateArray())
                            {
                                if (ans.TryGetProperty("type", out var type) && type.GetInt32() == 1)
                                {
                                    resolvedAwgHost = ans.GetProperty("data").GetString() ?? resolvedAwgHost;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                }
                AppendDiagLog("Реальный IP сервера (DoH): " + resolvedAwgHost);

                // Builds the test config section by section: Interface, Peer, then a SOCKS
                // section.
                var confSb = new System.Text.StringBuilder();
                confSb.AppendLine("[Interface]");
                confSb.AppendLine($"PrivateKey = {privKey}");
                confSb.AppendLine($"Address = {(clientIp.Contains("/") ? clientIp : clientIp + "/32")}");
                // The optional tuning values are written only when non-empty, so keys that were
                // missing leave no line.
                if (!string.IsNullOrEmpty(jc)) confSb.AppendLine($"Jc = {jc}");
                if (!string.IsNullOrEmpty(jmin)) confSb.AppendLine($"Jmin = {jmin}");
                if (!string.IsNullOrEmpty(jmax)) confSb.AppendLine($"Jmax = {jmax}");
                if (!string.IsNullOrEmpty(s1)) confSb.AppendLine($"S1 = {s1}");
                if (!string.IsNullOrEmpty(s2)) confSb.AppendLine($"S2 = {s2}");
                if (!string.IsNullOrEmpty(s3)) confSb.AppendLine($"S3 = {s3}");
                if (!string.IsNullOrEmpty(s4)) confSb.AppendLine($"S4 = {s4}");
                if (!string.IsNullOrEmpty(h1)) confSb.AppendLine($"H1 = {h1}");
                if (!string.IsNullOrEmpty(h2)) confSb.AppendLine($"H2 = {h2}");
                if (!string.IsNullOrEmpty(h3)) confSb.AppendLine($"H3 = {h3}");
                if (!string.IsNullOrEmpty(h4)) confSb.AppendLine($"H4 = {h4}");
                // I1 is the only value written in quotes.
                if (!string.IsNullOrEmpty(i1)) confSb.AppendLine($"I1 = \"{i1}\"");
                confSb.AppendLine();
                confSb.AppendLine("[Peer]");
                confSb.AppendLine($"PublicKey = {serverPub}");
                if (!string.IsNullOrEmpty(presharedKey)) confSb.AppendLine($"PresharedKey = {presharedKey}");
                confSb.AppendLine($"Endpoint = {resolvedAwgHost}:{endpointPort}");
                confSb.AppendLine("AllowedIPs = 0.0.0.0/0");
                confSb.AppendLine("PersistentKeepalive = 25");
                confSb.AppendLine();
                // Binds the SOCKS listener on loopback at the port VpnManager defines for this
                // protocol, so only local programs can reach it.
                confSb.AppendLine("[Socks5]");
                confSb.AppendLine($"BindAddress = 127.0.0.1:{VpnManager.AmneziaWgPort}");

                // Overwrites the previous test config. The helper's relative config argument
                // resolves against coreDir, which is passed as the working directory.
                File.WriteAllText(Path.Combine(coreDir, "wireproxy_test.conf"), confSb.ToString());
                AppendDiagLog("Сгенерирован тестовый wireproxy_test.conf.");

                var wireproxyPath = Path.Combine(coreDir, "awgproxy.exe");
                // The result is not checked because no step follows.
                await RunDiagnosticProcessWithRealtimeReadAsync(wireproxyPath, "-c wireproxy_test.conf", coreDir);
            }
            catch (Exception ex)
            {
                AppendDiagLog("[ОШИБКА] " + ex.Message);
            }
        }

        /// <summary>
        /// Works in two stages: tt_config.exe generates a TOML file, the code edits it, and only
        /// then does the client run against it.
        /// </summary>
        private async void RunTtDiagnosticButton_Click(object sender, RoutedEventArgs e)
        {
            ClearDiagLog();
            CheckClashMetaInterface();
            var link = TrustTunnelLinkInput.Text.Trim();
            if (string.IsNullOrEmpty(link))
            {
                AppendDiagLog("Пожалуйста, введите ссылку TrustTunnel в поле ввода на вкладке 'Тест ссылок'.");
                return;
            }

            var server = SubParser.ParseUri(link);
            if (server == null)
            {
                AppendDiagLog("Не удалось разобрать ссылку TrustTunnel.");
                return;
            }

            await RunDnsComparisonAsync(server.Host);

            AppendDiagLog("Запуск настройки TrustTunnel...");
            try
            {
                var coreDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo", "Core");
                AddFirewallRules(coreDir);
                var ttConfigPath = Path.Combine(coreDir, "tt_config.exe");
                var tomlPath = Path.Combine(coreDir, "trusttunnel_test.toml");
                // The plain host name is used when the DNS-over-HTTPS lookup fails or returns no A
                // record.
                string resolvedHost = server.Host;

                // Resolve IP via DoH
                try
                {
                    using var dohClient = new HttpClient();
                    dohClient.DefaultRequestHeaders.Add("accept", "application/dns-json");
                    var respJson = await dohClient.GetStringAsync("https://cloudflare-dns.com/dns-query?name=" + Uri.EscapeDataString(server.Host) + "&type=A");
                    using var dohDoc = JsonDocument.Parse(respJson);
                    if (dohDoc.RootElement.TryGetProperty("Answer", out var ansArr))
                    {
                        foreach (var ans in ansArr.EnumerateArray())
                        {
                            if (ans.TryGetProperty("type", out var type) && type.GetInt32() == 1)
                            {
                                resolvedHost = ans.GetProperty("data").GetString() ?? resolvedHost;
                                break;
                            }
                        }
                    }
                }
                catch { }
                AppendDiagLog("Реальный IP сервера (DoH): " + resolvedHost);

                // -a gets the resolved IP with the link's port, -n keeps the original host name,
                // and -c gets the credentials, each value passed through QuoteArgument. The log
                // copy masks the password.
                var ttArgs = $"-m non-interactive -a {QuoteArgument(resolvedHost + ":" + server.Port)} -n {QuoteArgument(server.Host)} -c {QuoteArgument(server.Uuid + ":" + server.Password)} --settings \"{tomlPath}\"";
                var ttArgsForLog = $"-m non-interactive -a {QuoteArgument(resolvedHost + ":" + server.Port)} -n {QuoteArgument(server.Host)} -c {QuoteArgument(server.Uuid + ":***")} --settings \"{tomlPath}\"";
                // A stopped, failed or replaced tt_config.exe run starts no client.
                if (!await RunDiagnosticProcessWithRealtimeReadAsync(ttConfigPath, ttArgs, coreDir, ttArgsForLog)) return;

                // If the generator ran but left no TOML file, an error is logged and the client is
                // not started.
                if (File.Exists(tomlPath))
                {
                    var tomlLines = File.ReadAllLines(tomlPath).ToList();
                    // Everything from the first [listener.tun] line to the end of the file is
                    // removed, including any later section, and a SOCKS listener on loopback is
                    // appended in its place. Example: with 20 lines and the header at index 15,
                    // indexes 15 to 19 go.
                    int tunListenerIndex = tomlLines.FindIndex(l => l.Trim().Equals("[listener.tun]", StringComparison.OrdinalIgnoreCase));
                    if (tunListenerIndex != -1)
                    {
                        tomlLines.RemoveRange(tunListenerIndex, tomlLines.Count - tunListenerIndex);
                    }
                    tomlLines.Add("[listener.socks]");
                    tomlLines.Add($"address = \"127.0.0.1:{VpnManager.TrustTunnelPort}\"");

                    // Rewrites the matching keys line by line. The appended listener lines start
                    // with "address", so this loop leaves them alone.
                    for (int i = 0; i < tomlLines.Count; i++)
                    {
                        var trimmed = tomlLines[i].Trim();
                        if (trimmed.StartsWith("upstream_protocol", StringComparison.OrdinalIgnoreCase))
                        {
                            // upstream_protocol is always set from the link. custom_sni changes
                            // only when the link has an SNI.
                            tomlLines[i] = "upstream_protocol = \"" + server.UpstreamProtocol + "\"";
                        }
                        else if (trimmed.StartsWith("custom_sni", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(server.Sni))
                        {
                            tomlLines[i] = "custom_sni = \"" + server.Sni + "\"";
                        }
                        else if (trimmed.StartsWith("certificate", StringComparison.OrdinalIgnoreCase))
                        {
                            // The certificate line is replaced only when the link carries a
                            // certificate. Otherwise the generated line stays.
                            if (!string.IsNullOrEmpty(server.Certificate))
                            {
                                // Removes carriage returns and turns each line feed into a literal
                                // \n, so the certificate stays on one line inside a quoted TOML
                                // string.
                                var formattedCert = TrustTunnelCertificates.EndpointTrust(server.Certificate, null).Replace("\r", "").Replace("\n", "\\n");
                                tomlLines[i] = "certificate = \"" + formattedCert + "\"";
                            }
                        }
                        else if (trimmed.StartsWith("skip_verification", StringComparison.OrdinalIgnoreCase))
                        {
                            // skip_verification is true exactly when the link has no certificate.
                            tomlLines[i] = "skip_verification = " + (string.IsNullOrEmpty(server.Certificate) ? "true" : "false");
                        }
                    }

                    File.WriteAllLines(tomlPath, tomlLines);
                    AppendDiagLog($"Изменен trusttunnel_test.toml: переключен на SOCKS5 на порту 29811 (upstream_protocol={server.UpstreamProtocol}, sni={server.Sni}).");
                }
                else
                {
                    AppendDiagLog("[ОШИБКА] tt_config.exe не создал toml файл.");
                    return;
                }

                // The client starts only after the TOML file has been rewritten.
                var ttClientPath = Path.Combine(coreDir, "trusttunnel_client.exe");
                await RunDiagnosticProcessWithRealtimeReadAsync(ttClientPath, "-c trusttunnel_test.toml", coreDir);
            }
            catch (Exception ex)
            {
                AppendDiagLog("[ОШИБКА] " + ex.Message);
            }
        }

        /// <summary>
        /// Quotes a value for a Windows command line: backslashes are doubled only before a quote
        /// or before the closing quote. An empty value gives "". Example: a b\ becomes "a b\\", and
        /// say "hi" becomes "say \"hi\"".
        /// </summary>
        private static string QuoteArgument(string? value)
        {
            if (string.IsNullOrEmpty(value)) return "\"\"";
            // Values without space, tab, quote or line break are returned unchanged.
            if (value.IndexOfAny(new[] { ' ', '\t', '"', '\r', '\n' }) == -1) return value;

            var sb = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (var ch in value)
            {
                // Backslashes are only counted here. The next character decides how many of them
                // to write.
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    // Before a quote, n backslashes become 2n+1, so the quote stays literal.
                    // Example: one backslash and a quote become three backslashes and a quote.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private async void RunLocalAwgDiagnosticButton_Click(object sender, RoutedEventArgs e)
        {
            ClearDiagLog();
            CheckClashMetaInterface();
            AppendDiagLog("Поиск локального файла конфигурации NL.conf...");

            // The paths are checked in order and the first existing file wins. The last entry is
            // the current user's desktop.
            var paths = new[]
            {
                @"C:\Users\exampleuser\OneDrive\Рабочий стол\NL.conf",
                @"C:\Users\exampleuser\OneDrive\Desktop\NL.conf",
                @"C:\Users\exampleuser\Desktop\NL.conf",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "NL.conf")
            };
            string filePath = "";
            foreach (var p in paths)
            {
                if (File.Exists(p))
                {
                    filePath = p;
                    break;
                }
            }

            if (string.IsNullOrEmpty(filePath))
            {
                AppendDiagLog("Файл NL.conf не найден на Рабочем столе.");
                AppendDiagLog("Пожалуйста, убедитесь, что файл NL.conf лежит на рабочем столе.");
                return;
            }

            AppendDiagLog("Найден файл: " + filePath);

            try
            {
                var lines = File.ReadAllLines(filePath);
                string rawEndpoint = "";

                AppendDiagLog("--- Содержимое NL.conf (скрывая ключи) ---");
                foreach (var rawLine in lines)
                {
                    var trimmed = rawLine.Trim();
                    // Key lines are logged masked and all other lines verbatim. The value of the
                    // last Endpoint line is kept in rawEndpoint.
                    if (trimmed.StartsWith("PrivateKey", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendDiagLog("PrivateKey = [СКРЫТО]");
                    }
                    else if (trimmed.StartsWith("PresharedKey", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendDiagLog("PresharedKey = [СКРЫТО]");
                    }
                    else if (trimmed.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendDiagLog(rawLine);
                        // Substring(8) drops the key word, then spaces and '=' are trimmed.
                        // Example: "Endpoint = vpn.example.com:443" gives "vpn.example.com:443".
                        rawEndpoint = trimmed.Substring(8).Trim().Trim('=').Trim();
                    }
                    else
                    {
                        AppendDiagLog(rawLine);
                    }
                }
                AppendDiagLog("------------------------------------------");

                string endpointHost = "";
                // This port is used when the endpoint has none. A non-numeric port makes TryParse
                // store 0.
                int endpointPort = 34581;
                if (!string.IsNullOrEmpty(rawEndpoint))
                {
                    var parts = rawEndpoint.Split(':');
                    endpointHost = parts[0];
                    if (parts.Length > 1)
                    {
                        int.TryParse(parts[1], out endpointPort);
                    }
                }

                // Without an Endpoint value the run stops, because there is nothing to resolve or
                // connect to.
                if (string.IsNullOrEmpty(endpointHost))
                {
                    AppendDiagLog("[ОШИБКА] Не удалось найти Endpoint в файле NL.conf!");
                    return;
                }

                // Dns comparison for this host
                await RunDnsComparisonAsync(endpointHost);

                // Resolve IP via DoH
                string connectHost = endpointHost;
                // The first A record from DNS-over-HTTPS replaces the host name. Any failure keeps
                // the name as it is.
                try
                {
                    using var httpClient = new HttpClient();
                    httpClient.DefaultRequestHeaders.Add("accept", "application/dns-json");
                    var respJson = await httpClient.GetStringAsync("https://cloudflare-dns.com/dns-query?name=" + Uri.EscapeDataString(endpointHost) + "&type=A");
                    using var doc = JsonDocument.Parse(respJson);
                    if (doc.RootElement.TryGetProperty("Answer", out var ans))
                    {
                        foreach (var answer in ans.EnumerateArray())
                        {
                            if (answer.TryGetProperty("type", out var type) && type.GetInt32() == 1)
                            {
                                connectHost = answer.GetProperty("data").GetString() ?? connectHost;
                                break;
                            }
                        }
                    }
                }
                catch { }
                AppendDiagLog("Реальный IP Endpoint (DoH): " + connectHost);

                var sb = new System.Text.StringBuilder();
                bool inPeer = false;
                // A second pass over the original lines builds the new config text.
                foreach (var rawLine in lines)
                {
                    var trimmed = rawLine.Trim();
                    if (trimmed.StartsWith("[Peer]", StringComparison.OrdinalIgnoreCase))
                    {
                        inPeer = true;
                    }

                    // Endpoint lines are replaced only from [Peer] on. inPeer never resets, so it
                    // stays true for the sections that follow.
                    if (inPeer && trimmed.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase))
                    {
                        sb.AppendLine($"Endpoint = {connectHost}:{endpointPort}");
                    }
                    else if (trimmed.StartsWith("I1", StringComparison.OrdinalIgnoreCase))
                    {
                        // I1 to I5 lose spaces, '=' and the surrounding quotes. Example: I1 =
                        // "abc" becomes I1 = abc.
                        string val = trimmed.Substring(2).Trim(' ', '=').Trim('"');
                        sb.AppendLine($"I1 = {val}");
                    }
                    else if (trimmed.StartsWith("I2", StringComparison.OrdinalIgnoreCase))
                    {
                        string val = trimmed.Substring(2).Trim(' ', '=').Trim('"');
                        sb.AppendLine($"I2 = {val}");
                    }
                    else if (trimmed.StartsWith("I3", StringComparison.OrdinalIgnoreCase))
                    {
                        string val = trimmed.Substring(2).Trim(' ', '=').Trim('"');
                        sb.AppendLine($"I3 = {val}");
                    }
                    else if (trimmed.StartsWith("I4", StringComparison.OrdinalIgnoreCase))
                    {
                        string val = trimmed.Substring(2).Trim(' ', '=').Trim('"');
                        sb.AppendLine($"I4 = {val}");
                    }
                    else if (trimmed.StartsWith("I5", StringComparison.OrdinalIgnoreCase))
                    {
                        string val = trimmed.Substring(2).Trim(' ', '=').Trim('"');
                        sb.AppendLine($"I5 = {val}");
                    }
                    else if (trimmed.StartsWith("H1", StringComparison.OrdinalIgnoreCase))
                    {
                        // H1 to H4 lose only spaces and '=' at their edges. Example: H1=123
                        // becomes H1 = 123.
                        string val = trimmed.Substring(2).Trim(' ', '=');
                        sb.AppendLine($"H1 = {val}");
                    }
                    else if (trimmed.StartsWith("H2", StringComparison.OrdinalIgnoreCase))
                    {
                        string val = trimmed.Substring(2).Trim(' ', '=');
                        sb.AppendLine($"H2 = {val}");
                    }
                    else if (trimmed.StartsWith("H3", StringComparison.OrdinalIgnoreCase))
                    {
                        string val = trimmed.Substring(2).Trim(' ', '=');
                        sb.AppendLine($"H3 = {val}");
                    }
                    else if (trimmed.StartsWith("H4", StringComparison.OrdinalIgnoreCase))
                    {
                        string val = trimmed.Substring(2).Trim(' ', '=');
                        sb.AppendLine($"H4 = {val}");
                    }
                    else
                    {
                        sb.AppendLine(rawLine);
                    }
                }

                // The SOCKS section is appended after the file's own content.
                sb.AppendLine();
                sb.AppendLine("[Socks5]");
                sb.AppendLine($"BindAddress = 127.0.0.1:{VpnManager.AmneziaWgPort}");

                var coreDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo", "Core");
                // When running as admin, firewall rules are set before the config is written and
                // the helper starts.
                AddFirewallRules(coreDir);
                File.WriteAllText(Path.Combine(coreDir, "wireproxy_test.conf"), sb.ToString());
                AppendDiagLog("Временный wireproxy_test.conf сохранен.");

                var wireproxyPath = Path.Combine(coreDir, "awgproxy.exe");
                await RunDiagnosticProcessWithRealtimeReadAsync(wireproxyPath, "-c wireproxy_test.conf", coreDir);
            }
            catch (Exception ex)
            {
                AppendDiagLog("[ОШИБКА] " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the helper first, then logs. A running method also logs its own cancel message
        /// from its catch block.
        /// </summary>
        private void StopDiagnosticButton_Click(object sender, RoutedEventArgs e)
        {
            StopActiveDiagnostic();
            AppendDiagLog("Тест принудительно остановлен.");
        }

        /// <summary>
        /// Keeps the text before the first dash, trimmed. Example: "4-8" gives "4", " 5 " gives
        /// "5", and "-3" gives an empty string. Null or empty input is returned unchanged.
        /// </summary>
        private static string CleanDiagAwgVal(string val)
        {
            if (string.IsNullOrEmpty(val)) return val;
            int dashIdx = val.IndexOf('-');
            if (dashIdx != -1)
            {
                return val.Substring(0, dashIdx).Trim();
            }
            return val.Trim();
        }

        /// <summary>
        /// Logs every adapter, then warns about the first adapter in the Up state that matches each
        /// of two sets of name or description substrings. Any failure is logged and not rethrown.
        /// </summary>
        private void CheckClashMetaInterface()
        {
            try
            {
                var interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                AppendDiagLog($"[Диагностика] Всего найдено сетевых адаптеров: {interfaces.Length}");
                foreach (var iface in interfaces)
                {
                    AppendDiagLog($"[Адаптер] Name: '{iface.Name}', Desc: '{iface.Description}', Status: {iface.OperationalStatus}");
                }

                var metaIface = interfaces.FirstOrDefault(i => (i.Name.Contains("Meta", StringComparison.OrdinalIgnoreCase) || 
                                                                i.Description.Contains("Meta", StringComparison.OrdinalIgnoreCase) ||
                                                                i.Name.Contains("Clash", StringComparison.OrdinalIgnoreCase)) && 
                                                                i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);

                if (metaIface != null)
                {
                    AppendDiagLog("[ВНИМАНИЕ] Обнаружен активный сетевой адаптер Clash/Meta!");
                    AppendDiagLog("Если Koala Clash выключена, этот адаптер может перехватывать и блокировать весь UDP/TCP трафик в системе.");
                    AppendDiagLog("Пожалуйста, отключите адаптер 'Meta' в 'Сетевых подключениях' Windows или включите Clash.");
                }

                var radminIface = interfaces.FirstOrDefault(i => (i.Name.Contains("Radmin", StringComparison.OrdinalIgnoreCase) || 
                                                                 i.Description.Contains("Radmin", StringComparison.OrdinalIgnoreCase)) && 
                                                                 i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);

                if (radminIface != null)
                {
                    AppendDiagLog("[ВНИМАНИЕ] Обнаружен активный сетевой адаптер Radmin VPN!");
                    AppendDiagLog("Radmin VPN создает приоритетные маршруты по умолчанию, которые могут перехватывать трафик нашего VPN-клиента.");
                    AppendDiagLog("Рекомендуется отключить Radmin VPN или приостановить его сетевой адаптер на время использования FenteTo.");
                }
            }
            catch (Exception ex)
            {
                AppendDiagLog("[Диагностика] Ошибка при проверке адаптеров: " + ex.Message);
            }
        }

        /// <summary>
        /// Works only in an admin process. For each of four helpers present in coreDir it deletes
        /// any rule with the same name and then adds inbound and outbound allow rules on all
        /// profiles. Deleting first keeps repeated runs from piling up duplicate rules.
        /// </summary>
        private void AddFirewallRules(string coreDir)
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);
                if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    // Без прав администратора настройка netsh пропускается, чтобы не вызывать UAC
                    return;
                }

                string[] executablesToUnlock = { "awgproxy.exe", "trusttunnel_client.exe", "naive.exe", "sing-box.exe" };

                foreach (var exeName in executablesToUnlock)
                {
                    var path = Path.Combine(coreDir, exeName);
                    if (File.Exists(path))
                    {
                        var ruleName = "FenteTo Core - " + exeName;
                        RunCommandHidden("netsh", $"advfirewall firewall delete rule name=\"{ruleName}\"");
                        RunCommandHidden("netsh", $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow program=\"{path}\" enable=yes profile=any");
                        RunCommandHidden("netsh", $"advfirewall firewall add rule name=\"{ruleName}\" dir=out action=allow program=\"{path}\" enable=yes profile=any");
                        AppendDiagLog("[Firewall] Настроены правила брандмауэра для " + exeName);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendDiagLog("[Брандмауэр] Ошибка настройки: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs a console command without a window and waits up to 3 s. After that it returns even
        /// if the command is still running, and it does not look at the exit code. Errors are
        /// swallowed.
        /// </summary>
        private static void RunCommandHidden(string fileName, string args)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var p = Process.Start(psi);
                p?.WaitForExit(3000);
            }
            catch { }
        }
    }
}
