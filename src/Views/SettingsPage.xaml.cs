/*
 * Backs the settings page. It copies App settings into toggles, writes each change back through
 * App.SaveSettings, loads device-limit and DNS-filter data from the API client, and runs the
 * update check, download and install flow. Two flags, _loadingSettings and _updatingDnsUi, mark
 * changes made by code so the Toggled handlers ignore them. An update reaches _pendingUpdate
 * either as the navigation parameter or from a manual check, and the same button then installs it.
 * The download's CancellationTokenSource is shared with Unloaded, which cancels a running download
 * when the page leaves the visual tree.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PeldaRel.Services;
// Явно указываем, что Application — это WinUI Application (решает ошибку с конфликтом с System.Windows.Application)
using Application = Microsoft.UI.Xaml.Application;

namespace PeldaRel.Views
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Holds Application.Current cast to App, so it is null when the running application is not
        /// an App. DnsFilterToggle_Toggled is the handler that tests it for null.
        /// </summary>
        private readonly App _app;
        /// <summary>
        /// Starts true, so Toggled events raised before Loaded has copied the stored values are
        /// ignored. Loaded sets it to true again on every load and clears it when the copy is done.
        /// </summary>
        private bool _loadingSettings = true;
        /// <summary>
        /// Set from the navigation parameter or a successful manual check, and cleared when a check
        /// finds nothing. While it is non-null with HasUpdate, CheckUpdatesButton installs instead
        /// of checking. StartDownloadAndInstallAsync only requires it to be non-null.
        /// </summary>
        private UpdateCheckResult _pendingUpdate;
        /// <summary>
        /// A new source is created for each download. It is disposed and set to null either by the
        /// download's finally block or by Unloaded, whichever runs first.
        /// </summary>
        private CancellationTokenSource _downloadCts;
        /// <summary>
        /// True for the whole of StartDownloadAndInstallAsync, so button clicks made during a
        /// download return at once.
        /// </summary>
        private bool _isDownloading;
        /// <summary>
        /// True while code sets DnsFilterToggle.IsOn, so DnsFilterToggle_Toggled does not turn a
        /// change made by code into a server call.
        /// </summary>
        private bool _updatingDnsUi;

        /// <summary>
        /// Shows a server-side DNS policy without sending it back. The flag is cleared in finally,
        /// so an exception here cannot leave later user toggles ignored.
        /// </summary>
        private void ShowDnsPolicy(DnsFilterPolicy policy)
        {
            _updatingDnsUi = true;
            try
            {
                // An enabled filter keeps the panel visible even when Available is false, so it
                // can still be switched off.
                DnsFilterPanel.Visibility = policy.Available || policy.Enabled ? Visibility.Visible : Visibility.Collapsed;
                DnsFilterToggle.IsOn = policy.Enabled;
            }
            finally { _updatingDnsUi = false; }
        }

        /// <summary>
        /// Sends the new toggle state to the server and then shows the policy the server returns.
        /// On failure it puts the toggle back without a second request.
        /// </summary>
        private async void DnsFilterToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_updatingDnsUi || _app == null) return;
            // Toggled fires after IsOn has changed, so the state before the click is the negation
            // of the current value.
            bool previous = !DnsFilterToggle.IsOn;
            // Disabling the toggle during the request stops a second click from starting an
            // overlapping call.
            DnsFilterToggle.IsEnabled = false;
            try
            {
                var result = await _app.ApiClient.SetDnsFilterAsync(DnsFilterToggle.IsOn);
                // The server's answer replaces the local state, so the toggle ends up showing what
                // was actually stored, even if that differs from the click.
                ShowDnsPolicy(result);
                DnsFilterMessage.Text = "Сохранено. Переподключите VPN, чтобы применить настройку.";
            }
            catch
            {
                // The revert is wrapped in the flag because otherwise setting IsOn here would fire
                // Toggled again and repeat the failed request with the old value.
                _updatingDnsUi = true;
                DnsFilterToggle.IsOn = previous;
                _updatingDnsUi = false;
                DnsFilterMessage.Text = "Не удалось сохранить настройку. Повторите позже.";
            }
            finally { DnsFilterToggle.IsEnabled = true; }
        }

        /// <summary>
        /// Loaded and Unloaded are subscribed once here. Loaded runs each time the page enters the
        /// visual tree and refreshes the settings each time.
        /// </summary>
        public SettingsPage()
        {
            this.InitializeComponent();
            _app = Application.Current as App;
            this.Loaded += SettingsPage_Loaded;
            this.Unloaded += SettingsPage_Unloaded;
        }

        /// <summary>
        /// The navigation parameter is optional. Only an UpdateCheckResult changes the update
        /// section, and any other value leaves the page in its default state.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            
            // Если App передал результат проверки обновления (или принудительное обязательное)
            if (e.Parameter is UpdateCheckResult updateCheck)
            {
                _pendingUpdate = updateCheck;
                // The title is built from the mandatory flag and LatestVersion. For a mandatory
                // 2.1.0, for example, it reads as a mandatory update v2.1.0.
                UpdateStatusTitle.Text = "Доступно " + (updateCheck.Mandatory ? "обязательное" : "рекомендуемое") + " обновление v" + updateCheck.LatestVersion;
                UpdateStatusDesc.Text = "Список изменений:\n" + updateCheck.Changelog;
                CheckUpdatesButton.Content = "Установить";

                // A mandatory update needs no click: the download starts as soon as the page is
                // navigated to, possibly before Loaded has run.
                if (updateCheck.Mandatory)
                {
                    // If MainWindowInstance is not a MainWindow, navigation is not locked, but the
                    // download still starts.
                    if (_app.MainWindowInstance is MainWindow mw)
                    {
                        mw.LockNavigationForMandatoryUpdate();
                    }
                    
                    await StartDownloadAndInstallAsync();
                }
            }
        }

        /// <summary>
        /// Copies the stored App settings into the toggles inside the _loadingSettings guard.
        /// Without the guard, each assignment would save settings again, and the autostart and DNS
        /// toggles would also rerun the task scheduler or reconnect the VPN.
        /// </summary>
        private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            _loadingSettings = true;
            try
            {
                // Синхронизируем состояние переключателей с текущими настройками
                AutostartToggle.IsOn = _app.AutostartEnabled;
                StartMinimizedToggle.IsOn = _app.StartMinimized;
                
                // Загружаем новые настройки
                MinimizeToTrayToggle.IsOn = _app.MinimizeToTray;
                ManageDnsToggle.IsOn = _app.ManageDnsSettings;
                AutoUpdateToggle.IsOn = _app.AutoUpdateCheck;
                AutoConnectToggle.IsOn = _app.AutoConnectToLastLocation;
            }
            finally
            {
                // Clearing the flag in finally means a failed read of one setting does not leave
                // every toggle unable to save.
                _loadingSettings = false;
            }

            // Заполняем информацию о системе и HWID
            HwidText.Text = App.Hwid;
            // Shows the OS version string followed by the bitness, for example "... (64-bit)" on a
            // 64-bit system.
            OsText.Text = Environment.OSVersion.VersionString + " (" + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + ")";
            
            // Версия клиента
            AppVersionText.Text = $"FenteTo Client v{UpdateService.CurrentVersion} (Unpackaged - x64)";

            // Динамическая подгрузка лимитов устройств
            _ = LoadUserProfileAsync();
        }

        /// <summary>
        /// Called without awaiting from Loaded and awaited after a device reset. Every failure, and
        /// an unauthenticated client, hides the device-limit panel instead of showing stale
        /// numbers.
        /// </summary>
        private async System.Threading.Tasks.Task LoadUserProfileAsync()
        {
            try
            {
                if (_app.ApiClient.IsAuthenticated)
                {
                    var profile = await _app.ApiClient.GetProfileAsync();
                    if (profile != null)
                    {
                        // The profile's own DNS policy takes priority. The client's cached
                        // DnsFilter is used when the profile carries none.
                        ShowDnsPolicy(profile.DnsFilter ?? _app.ApiClient.DnsFilter);
                        // Shows the active count and then the limit, so 3 active devices out of 5
                        // display as "3 из 5".
                        ActiveDevicesText.Text = $"{profile.ActiveDevicesCount} из {profile.DeviceLimit}";
                        DeviceLimitPanel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        DeviceLimitPanel.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    DeviceLimitPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                DeviceLimitPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs three server steps in order: reset all devices, refresh the lease, then reload the
        /// profile so the count on screen updates. A failure at any step shows the error dialog,
        /// and the steps already done are not undone.
        /// </summary>
        private async void SettingsResetDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the result dialog is closed, because the finally
            // block runs only after ShowAsync completes.
            SettingsResetDevicesButton.IsEnabled = false;
            try
            {
                await _app.ApiClient.ResetDevicesAsync();
                await _app.ApiClient.VerifyAndRefreshLeaseAsync();
                await LoadUserProfileAsync();

                var successDialog = new ContentDialog
                {
                    Title = "Успешно",
                    Content = "Все активные сессии сброшены. Данное устройство зарегистрировано.",
                    CloseButtonText = "ОК",
                    XamlRoot = this.XamlRoot
                };
                await successDialog.ShowAsync();
            }
            catch (Exception)
            {
                var errorDialog = new ContentDialog
                {
                    Title = "Ошибка",
                    Content = "Не удалось сбросить устройства. Пожалуйста, попробуйте еще раз.",
                    CloseButtonText = "ОК",
                    XamlRoot = this.XamlRoot
                };
                await errorDialog.ShowAsync();
            }
            finally
            {
                SettingsResetDevicesButton.IsEnabled = true;
            }
        }

        private void SettingsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancelling makes the running download end with OperationCanceledException.
            _downloadCts?.Cancel();
            // After the source is nulled, the download's own finally block finds null and skips
            // its Dispose.
            _downloadCts?.Dispose();
            _downloadCts = null;
        }

        /// <summary>
        /// Saves the autostart choice, then creates or removes the scheduled task on a worker
        /// thread.
        /// </summary>
        private async void AutostartToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings || AutostartToggle == null) return;

            bool enable = AutostartToggle.IsOn;
            // The setting is saved before the scheduler call. A failure in SetAutostartTask is
            // swallowed and leaves the saved value as it is.
            _app.AutostartEnabled = enable;
            _app.SaveSettings();

            // The toggle is locked while schtasks runs. Each call can wait up to three seconds for
            // the process.
            AutostartToggle.IsEnabled = false;
            try
            {
                // Task.Run keeps the blocking registry and process calls off the UI thread.
                await System.Threading.Tasks.Task.Run(() => SetAutostartTask(enable));
            }
            finally
            {
                AutostartToggle.IsEnabled = true;
            }
        }

        /// <summary>
        /// Like the minimize-to-tray, auto-update and auto-connect toggles, this one writes one App
        /// property and saves at once, with no further effect on this page.
        /// </summary>
        private void StartMinimizedToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings || StartMinimizedToggle == null) return;

            _app.StartMinimized = StartMinimizedToggle.IsOn;
            _app.SaveSettings();
        }

        private void MinimizeToTrayToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings || MinimizeToTrayToggle == null) return;

            _app.MinimizeToTray = MinimizeToTrayToggle.IsOn;
            _app.SaveSettings();
        }

        /// <summary>
        /// Saves the DNS-management choice. If a tunnel is up or still connecting, it reconnects
        /// the tunnel so the new value takes effect.
        /// </summary>
        private async void ManageDnsToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings || ManageDnsToggle == null) return;

            bool enable = ManageDnsToggle.IsOn;
            // A value equal to the stored one needs no save or reconnect.
            if (_app.ManageDnsSettings == enable) return;

            _app.ManageDnsSettings = enable;
            _app.SaveSettings();

            var vpnManager = VpnManager.Instance;
            // A disconnected VPN only gets the saved setting, and the new value is used at its
            // next connect.
            if (vpnManager.State == ConnectionState.Connected || vpnManager.State == ConnectionState.Connecting)
            {
                // Prefers the server in use and falls back to the selected one. When both are
                // null, the setting is saved but no reconnect happens.
                var server = vpnManager.CurrentServer ?? _app.SelectedServer;
                if (server != null)
                {
                    await vpnManager.DisconnectAsync();
                    await System.Threading.Tasks.Task.Delay(1000);
                    
                    // The split-tunneling settings are read again from App, so the reconnect uses
                    // the current values together with the new DNS flag.
                    bool splitEnabled = _app.SplitTunnelingEnabled;
                    string splitMode = _app.SplitTunnelingMode;
                    var splitApps = _app.SplitTunnelingApps;
                    bool manageDnsValue = _app.ManageDnsSettings;

                    await vpnManager.ConnectAsync(server, splitEnabled, splitMode, splitApps, manageDnsValue);
                }
            }
        }

        private void AutoUpdateToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings || AutoUpdateToggle == null) return;

            _app.AutoUpdateCheck = AutoUpdateToggle.IsOn;
            _app.SaveSettings();
        }

        private void AutoConnectToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings || AutoConnectToggle == null) return;

            _app.AutoConnectToLastLocation = AutoConnectToggle.IsOn;
            _app.SaveSettings();
        }

        /// <summary>
        /// The button has two roles: it installs when a pending update with HasUpdate exists, and
        /// otherwise it asks the server for one.
        /// </summary>
        private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDownloading) return;

            if (_pendingUpdate != null && _pendingUpdate.HasUpdate)
            {
                await StartDownloadAndInstallAsync();
                return;
            }

            await CheckForUpdatesManuallyAsync();
        }

        /// <summary>
        /// Queries the update server and switches the button between install mode and check mode
        /// based on the result.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForUpdatesManuallyAsync()
        {
            CheckUpdatesButton.IsEnabled = false;
            UpdateStatusTitle.Text = "Выполняется проверка обновлений...";
            UpdateStatusDesc.Text = "Пожалуйста, подождите, пока мы опрашиваем сервер vpn-service.example.";
            DownloadProgressPanel.Visibility = Visibility.Collapsed;

            try
            {
                // Опрашиваем сервер обновлений
                var result = await UpdateService.CheckForUpdatesAsync("https://vpn-service.example");
                // A null result is treated the same as "no update". Both clear _pendingUpdate, so
                // the next click checks again.
                if (result != null && result.HasUpdate)
                {
                    _pendingUpdate = result;
                    UpdateStatusTitle.Text = "Доступно обновление v" + result.LatestVersion;
                    UpdateStatusDesc.Text = "Список изменений:\n" + result.Changelog;
                    CheckUpdatesButton.Content = "Установить";
                }
                else
                {
                    _pendingUpdate = null;
                    UpdateStatusTitle.Text = "Установлена последняя версия";
                    UpdateStatusDesc.Text = $"FenteTo Client v{UpdateService.CurrentVersion} не требует обновления.";
                    CheckUpdatesButton.Content = "Проверить";
                }
            }
            catch (Exception ex)
            {
                // On an error _pendingUpdate keeps its earlier value. Only the texts and the
                // button label change.
                UpdateStatusTitle.Text = "Ошибка при проверке обновлений";
                UpdateStatusDesc.Text = "Не удалось связаться с сервером обновлений: " + ex.Message;
                CheckUpdatesButton.Content = "Проверить";
            }
            finally
            {
                CheckUpdatesButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Downloads the pending installer to the temp folder with live progress, then hands the
        /// file to UpdateService.InstallUpdate.
        /// </summary>
        private async System.Threading.Tasks.Task StartDownloadAndInstallAsync()
        {
            // Without a pending update nothing happens, and the button and progress panel keep
            // their current state.
            if (_pendingUpdate == null) return;

            _isDownloading = true;
            CheckUpdatesButton.IsEnabled = false;
            DownloadProgressPanel.Visibility = Visibility.Visible;
            DownloadProgressBar.Value = 0;
            DownloadPercentText.Text = "Подготовка к скачиванию...";
            DownloadSpeedText.Text = "0 Кб/с";

            // A fresh source is needed each time, because the previous one is disposed and nulled
            // at the end of every run and by Unloaded.
            _downloadCts = new CancellationTokenSource();

            // Every download uses the same file name in the user's temp folder, so a new download
            // overwrites the previous file.
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PeldaRel_Setup.exe");

            try
            {
                // Progress<T> captures the synchronization context of the thread that creates it,
                // here the UI thread, so the callback can update controls directly.
                var progress = new Progress<UpdateProgress>(p =>
                {
                    // Обновляем интерфейс в главном потоке
                    DownloadProgressBar.Value = p.ProgressPercentage;
                    DownloadPercentText.Text = $"Скачивание: {p.ProgressPercentage:F0}%";

                    // Считаем скорость в Кб/с
                    double speedKbs = p.SpeedBytesPerSecond / 1024.0;
                    // Kilobytes switch to megabytes at 1024 KB/s. For example, 512000 B/s shows
                    // "500 Кб/с", and 2097152 B/s becomes 2048 KB/s and shows "2.0 Мб/с".
                    if (speedKbs < 1024)
                    {
                        DownloadSpeedText.Text = $"{speedKbs:F0} Кб/с";
                    }
                    else
                    {
                        DownloadSpeedText.Text = $"{(speedKbs / 1024.0):F1} Мб/с";
                    }
                });

                // Скачиваем установку
                await UpdateService.DownloadUpdateAsync(_pendingUpdate, tempPath, progress, _downloadCts.Token);

                // Скачивание успешно завершено, готовимся к перезапуску
                UpdateStatusTitle.Text = "Запуск установки...";
                UpdateStatusDesc.Text = "Приложение сейчас закроется для выполнения обновления.";
                // On success CheckUpdatesButton is not enabled again, since only the two catch
                // blocks do that.
                DownloadProgressPanel.Visibility = Visibility.Collapsed;

                // Запускаем установщик
                UpdateService.InstallUpdate(tempPath, _pendingUpdate, forceReplace: false);
            }
            catch (OperationCanceledException)
            {
                // Reached when Unloaded cancels the token, so these texts are written to a page
                // that is already leaving the screen.
                UpdateStatusTitle.Text = "Скачивание отменено";
                UpdateStatusDesc.Text = "Процесс скачивания обновления был прерван.";
                DownloadProgressPanel.Visibility = Visibility.Collapsed;
                CheckUpdatesButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                UpdateStatusTitle.Text = "Ошибка при скачивании";
                UpdateStatusDesc.Text = "Не удалось скачать файл обновления: " + ex.Message;
                DownloadProgressPanel.Visibility = Visibility.Collapsed;
                CheckUpdatesButton.IsEnabled = true;
            }
            finally
            {
                // The flag and the token source are reset on every outcome, so a later click can
                // start a new download.
                _isDownloading = false;
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }


        /// <summary>
        /// Removes any autostart entry of the same name under the user's Run registry key, then
        /// creates or deletes a scheduled logon task with the highest run level. Every exception is
        /// swallowed, so a failure leaves no trace, and the saved setting stays as it was.
        /// </summary>
        private static void SetAutostartTask(bool enable)
        {
            try
            {
                string exePath = Environment.ProcessPath;
                // Without a known executable path, neither the registry entry nor the task is
                // changed.
                if (string.IsNullOrEmpty(exePath)) return;

                try
                {
                    // The key is opened for writing. DeleteValue with false does not throw when
                    // the value is missing, and any other registry error is ignored so the
                    // scheduler step still runs.
                    using var runKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                    runKey?.DeleteValue("FenteToVpn", false);
                }
                catch { }

                if (enable)
                {
                    // The path is wrapped in escaped quotes inside the /tr value, so a path with
                    // spaces stays one command. For example, C:\Program Files\App\app.exe becomes
                    // /tr "\"C:\Program Files\App\app.exe\"". The /f switch replaces an existing
                    // task with the same name.
                    RunCommandLineHidden("schtasks.exe", $"/create /tn \"FenteToVpnAutostart\" /tr \"\\\"{exePath}\\\"\" /sc onlogon /rl highest /f");
                }
                else
                {
                    // With /f, deletion runs without a confirmation prompt.
                    RunCommandLineHidden("schtasks.exe", "/delete /tn \"FenteToVpnAutostart\" /f");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs a console tool with no window and waits at most three seconds. The exit code is not
        /// read, and a process still running after the wait keeps running. Start failures are
        /// swallowed.
        /// </summary>
        private static void RunCommandLineHidden(string fileName, string arguments)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using var proc = Process.Start(psi);
                // WaitForExit returns false on a timeout, and that result is ignored. Disposing
                // the Process releases only the handle and does not stop the process.
                proc?.WaitForExit(3000);
            }
            catch { }
        }

        /// <summary>
        /// Shows the license terms in a dialog. The text is built into the code, so changing the
        /// terms means changing this string.
        /// </summary>
        private async void ViewLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // The terms are one concatenated string using CRLF line breaks. The TextBlock shows it
            // as is, with no formatting markup.
            string eulaText = "ЛИЦЕНЗИОННОЕ СОГЛАШЕНИЕ ДЛЯ WINDOWS-ПРИЛОЖЕНИЯ\r\n" +
                              "Редакция от: 24.09.2026\r\n\r\n" +
                              "Настоящее Лицензионное соглашение (далее — «Лицензия») регулирует использование программного обеспечения FenteTo для Windows (далее — «Приложение»), предоставляемого ООО «Пример Софт» (далее — «Правообладатель»).\r\n\r\n" +
                              "1. Общие положения\r\n" +
                              "1.1. Устанавливая, запуская или используя Приложение, Пользователь подтверждает согласие с условиями Лицензии.\r\n" +
                              "1.2. Если Пользователь не согласен с условиями Лицензии, он обязан прекратить установку и использование Приложения.\r\n" +
                              "1.3. Правообладатель вправе изменять Лицензию. Новая редакция вступает в силу с момента публикации на сайте или в Приложении, если не указано иное.\r\n\r\n" +
                              "2. Предоставление лицензии\r\n" +
                              "2.1. Правообладатель предоставляет Пользователю ограниченную, неисключительную, непередаваемую лицензию на установку и использование Приложения на совместимом устройстве под управлением Windows.\r\n" +
                              "2.2. Лицензия предоставляется только для личного либо разрешенного коммерческого использования в рамках функциональности Приложения и выбранного тарифа.\r\n" +
                              "2.3. Пользователь не приобретает права собственности на Приложение, а получает только право использования на условиях настоящей Лицензии.\r\n\r\n" +
                              "3. Ограничения\r\n" +
                              "3.1. Пользователю запрещается:\r\n" +
                              "- копировать, распространять, продавать, сдавать в аренду, передавать или публиковать Приложение без письменного разрешения Правообладателя;\r\n" +
                              "- декомпилировать, дизассемблировать, модифицировать или пытаться получить исходный код, за исключением случаев, прямо разрешённых законом;\r\n" +
                              "- обходить технические ограничения, механизмы лицензирования, проверки целостности или обновления;\r\n" +
                              "- использовать Приложение для противоправной деятельности либо с нарушением прав третьих лиц.\r\n\r\n" +
                              "4. Обновления\r\n" +
                              "4.1. Приложение может автоматически проверять наличие обновлений, загружать и устанавливать их.\r\n" +
                              "4.2. Пользователь соглашается, что обновления могут изменять интерфейс, функциональность, требования к системе и способы взаимодействия с Сервисом.\r\n" +
                              "4.3. Правообладатель вправе ограничить работу устаревших версий Приложения, если это необходимо для безопасности, совместимости или корректной работы Сервиса.\r\n" +
                              "4.4. Приложение может использовать проверку подписи или целостности обновлений.\r\n\r\n" +
                              "5. Системные требования и совместимость\r\n" +
                              "5.1. Для работы Приложения могут требоваться определённые версии Windows, сетевое подключение, права доступа и иные технические условия.\r\n" +
                              "5.2. Правообладатель не гарантирует совместимость Приложения со всеми конфигурациями оборудования, версиями ОС, антивирусами и корпоративными политиками безопасности.\r\n\r\n" +
                              "6. Данные и конфиденциальность\r\n" +
                              "6.1. Приложение может обрабатывать данные, необходимые для авторизации, подключения к сервису, обновлений, диагностики и безопасности.\r\n" +
                              "6.2. Обработка персональных данных осуществляется в соответствии с Политикой конфиденциальности.\r\n" +
                              "6.3. Для выявления неисправностей Приложение автоматически отправляет отчёты: версии клиента/ОС, время, фиксированные коды API/VPN, протокол, страну сервера, категорию операции, HTTP-статус и длительность. Сервер связывает отчёт с аккаунтом и устройством. История посещений, содержимое трафика, URL, email, пароли, токены, VPN-ключи, тела ответов и текстовые журналы не включаются.\r\n" +
                              "6.4. Отправка обычно раз в 6 часов при доступной сети и запущенном Приложении, без переключателя. Архив находится в РФ. После разбора отчёт удаляется через 7 дней очередным циклом очистки; удаление аккаунта удаляет его отчёты. Состав, ограничения, сроки и обращения по данным: https://vpn-service.example/privacy#client-diagnostics. Условия не заменяют отдельное согласие, когда оно требуется законом.\r\n\r\n" +
                              "7. Ограничение ответственности\r\n" +
                              "7.1. Приложение предоставляется на условиях «как есть».\r\n" +
                              "7.2. Правообладатель не гарантирует отсутствие ошибок, сбоев, прерываний связи, блокировок или полной совместимости с оборудованием и сторонним программным обеспечением.\r\n" +
                              "7.3. Правообладатель не несет ответственности за убытки, вызванные действиями Пользователя, третьих лиц, операторов связи, магазинов приложений, поставщиков инфраструктуры или иными внешними обстоятельствами.\r\n\r\n" +
                              "8. Прекращение лицензии\r\n" +
                              "8.1. Лицензия прекращается при удалении Приложения, нарушении Лицензии либо прекращении доступа к соответствующему Сервису.\r\n" +
                              "8.2. Правообладатель вправе приостановить или прекратить доступ к Приложению при нарушении условий использования, требованиях закона либо угрозе безопасности.\r\n\r\n" +
                              "9. Интеллектуальная собственность\r\n" +
                              "9.1. Все права на Приложение, его дизайн, код, названия, логотипы и иные элементы принадлежат Правообладателю или законным правообладателям.\r\n" +
                              "9.2. Настоящая Лицензия не передает Пользователю исключительных прав на Приложение.\r\n\r\n" +
                              "10. Заключительные положения\r\n" +
                              "10.1. К настоящей Лицензии применяется право Российской Федерации.\r\n" +
                              "10.2. Споры подлежат разрешению путем переговоров, а при недостижении соглашения — в суде по месту нахождения Правообладателя, если иное не предусмотрено законом.\r\n" +
                              "10.3. Контакт для обращений: support@vpn-service.example / vpn-service.example/support / t.me/ExampleSupportBot";

            // MaxHeight caps the dialog body at 400 pixels, and the scroll bar appears only when
            // the wrapped text is taller than that.
            var scrollViewer = new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = eulaText,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Colors.LightGray)
                },
                MaxHeight = 400,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            var dialog = new ContentDialog
            {
                Title = "Пользовательское соглашение",
                Content = scrollViewer,
                CloseButtonText = "Закрыть",
                XamlRoot = this.XamlRoot
            };

            // WinUI allows one open ContentDialog per window, and ShowAsync throws if another is
            // already open. The exception is swallowed, so in that case the click does nothing.
            try
            {
                await dialog.ShowAsync();
            }
            catch { }
        }
    }
}
