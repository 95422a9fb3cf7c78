/*
 * Runs the sign-in screen, which offers username and password login, registration confirmed by an
 * emailed code, and a Telegram flow. Each network step goes through the app-wide client, is
 * wrapped in SetLoading(true/false), and reports problems through one shared status text. Every
 * success path raises LoginSuccessful for the host to act on. The Telegram flow creates a server
 * session and opens the bot with the session token as its start parameter. It then polls the
 * status every two seconds until "authorized", "expired" or cancellation, and a typed code pauses
 * that polling and restarts it if the code fails.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using PeldaRel.Services;

namespace PeldaRel.Views;

public sealed partial class LoginPage : Page
{
    /// <summary>
    /// Shared client taken from the App instance once, in the constructor.
    /// </summary>
    private readonly FenteToClient _apiClient;
    /// <summary>
    /// Which tab is active; the tab handlers use it to ignore clicks on the tab already shown.
    /// </summary>
    private bool _isRegisterMode = false;
    /// <summary>
    /// Cancels the one live status poll; null when no poll is running, and replaced (after
    /// cancelling the old one) whenever a new poll starts.
    /// </summary>
    private System.Threading.CancellationTokenSource? _tgPollCts;
    /// <summary>
    /// Session token from CreateTelegramLoginSessionAsync, used both in the bot deep link and as
    /// the poll key. CancelTelegramLogin does not clear it.
    /// </summary>
    private string? _tgSessionToken;
    private string? _tgBotUsername;

    /// <summary>
    /// Raised from four places: password login, registration, a correct Telegram code, and a poll
    /// that sees "authorized".
    /// </summary>
    public event EventHandler? LoginSuccessful;

    public LoginPage()
    {
        InitializeComponent();
        _apiClient = ((App)Application.Current).ApiClient;
    }

    private void TabLoginBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!_isRegisterMode) return;
        _isRegisterMode = false;

        // Active tab gets a faint white fill (alpha 34 of 255), while the inactive one gets dimmed
        // white text (alpha 136).
        TabLoginBtn.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255));
        TabLoginBtn.Foreground = new SolidColorBrush(Colors.White);

        TabRegisterBtn.Background = new SolidColorBrush(Colors.Transparent);
        TabRegisterBtn.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(136, 255, 255, 255));

        LoginPanel.Visibility = Visibility.Visible;
        RegisterPanel.Visibility = Visibility.Collapsed;
        StatusMessageText.Visibility = Visibility.Collapsed;
    }

    private void TabRegisterBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_isRegisterMode) return;
        _isRegisterMode = true;

        TabRegisterBtn.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255));
        TabRegisterBtn.Foreground = new SolidColorBrush(Colors.White);

        TabLoginBtn.Background = new SolidColorBrush(Colors.Transparent);
        TabLoginBtn.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(136, 255, 255, 255));

        LoginPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Visible;
        StatusMessageText.Visibility = Visibility.Collapsed;
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        // The password is trimmed too, so a whitespace-only entry counts as empty and is rejected
        // below.
        var username = LoginUsernameInput.Text.Trim();
        var password = LoginPasswordInput.Password.Trim();

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            ShowError("Заполните все поля");
            return;
        }

        SetLoading(true);

        try
        {
            // A false result means rejected credentials, while an exception means the call itself
            // failed; each gets its own message.
            var success = await _apiClient.LoginAsync(username, password);
            if (success)
            {
                LoginSuccessful?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowError("Неверное имя пользователя или пароль");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Ошибка авторизации: {ex.Message}");
        }
        finally
        {
            SetLoading(false);
        }
    }

    private async void GetCodeButton_Click(object sender, RoutedEventArgs e)
    {
        var email = RegisterEmailInput.Text.Trim();

        if (string.IsNullOrEmpty(email))
        {
            ShowError("Введите email для получения кода");
            return;
        }

        SetLoading(true);

        try
        {
            // Only sends the code. RegisterButton_Click later submits it together with the same
            // email field.
            var success = await _apiClient.SendVerificationCodeAsync(email);
            if (success)
            {
                ShowSuccess("Код отправлен на почту!");
            }
            else
            {
                ShowError("Не удалось отправить код");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Ошибка: {ex.Message}");
        }
        finally
        {
            SetLoading(false);
        }
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        var email = RegisterEmailInput.Text.Trim();
        var code = RegisterCodeInput.Text.Trim();
        var username = RegisterUsernameInput.Text.Trim();
        var password = RegisterPasswordInput.Password.Trim();
        var referralCodeRaw = RegisterReferralInput.Text.Trim();

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            ShowError("Заполните все обязательные поля");
            return;
        }

        SetLoading(true);

        try
        {
            // An empty referral box is sent as null rather than as an empty string.
            string? referral = string.IsNullOrEmpty(referralCodeRaw) ? null : referralCodeRaw;
            // App.Hwid is passed along with the form values.
            var success = await _apiClient.RegisterAsync(email, username, password, code, App.Hwid, referral);
            if (success)
            {
                LoginSuccessful?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowError("Ошибка регистрации");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Ошибка регистрации: {ex.Message}");
        }
        finally
        {
            SetLoading(false);
        }
    }

    private void SetLoading(bool loading)
    {
        // Disables the inputs on every panel, not just the visible one, so nothing can be edited
        // while a request is in flight.
        LoadingOverlay.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        LoginUsernameInput.IsEnabled = !loading;
        LoginPasswordInput.IsEnabled = !loading;
        RegisterEmailInput.IsEnabled = !loading;
        RegisterCodeInput.IsEnabled = !loading;
        RegisterUsernameInput.IsEnabled = !loading;
        RegisterPasswordInput.IsEnabled = !loading;
        RegisterReferralInput.IsEnabled = !loading;
        TelegramOtpInput.IsEnabled = !loading;
        SubmitTelegramOtpBtn.IsEnabled = !loading;
        OpenTelegramBtn.IsEnabled = !loading;
        // Пока открыта панель Telegram, вкладки включает только CancelTelegramLogin.
        bool tabsEnabled = !loading && TelegramPanel.Visibility != Visibility.Visible;
        TabLoginBtn.IsEnabled = tabsEnabled;
        TabRegisterBtn.IsEnabled = tabsEnabled;
    }

    private void ShowError(string message)
    {
        // Error and success messages share one text block, and a later message overwrites an
        // earlier one.
        StatusMessageText.Foreground = new SolidColorBrush(Colors.Red);
        StatusMessageText.Text = message;
        StatusMessageText.Visibility = Visibility.Visible;
    }

    private void ShowSuccess(string message)
    {
        StatusMessageText.Foreground = new SolidColorBrush(Colors.LightGreen);
        StatusMessageText.Text = message;
        StatusMessageText.Visibility = Visibility.Visible;
    }

    private async void TelegramLoginStartBtn_Click(object sender, RoutedEventArgs e)
    {
        // Tabs are locked until CancelTelegramLogin, and the Telegram controls stay disabled until
        // the session exists, so nothing can use a missing token.
        LoginPanel.Visibility = Visibility.Collapsed;
        TabLoginBtn.IsEnabled = false;
        TabRegisterBtn.IsEnabled = false;
        StatusMessageText.Visibility = Visibility.Collapsed;

        TelegramPanel.Visibility = Visibility.Visible;
        OpenTelegramBtn.IsEnabled = false;
        SubmitTelegramOtpBtn.IsEnabled = false;
        TelegramOtpInput.IsEnabled = false;
        TelegramOtpInput.Text = "";

        try
        {
            var response = await _apiClient.CreateTelegramLoginSessionAsync();
            _tgSessionToken = response.Token;
            _tgBotUsername = response.BotUsername;

            OpenTelegramBtn.IsEnabled = true;
            SubmitTelegramOtpBtn.IsEnabled = true;
            TelegramOtpInput.IsEnabled = true;

            // The bot link panel appears only if the server returned a bot name.
            if (!string.IsNullOrEmpty(_tgBotUsername))
            {
                TelegramBotHyperlink.Content = "@" + _tgBotUsername;
                TelegramBotLinkPanel.Visibility = Visibility.Visible;
            }

            // Opens the bot right away instead of waiting for a click. It returns early if either
            // the name or the token is empty.
            OpenTelegramBtn_Click(this, new RoutedEventArgs());

            // Cancels any poll left from an earlier attempt so two loops never race to raise
            // LoginSuccessful.
            _tgPollCts?.Cancel();
            _tgPollCts = new System.Threading.CancellationTokenSource();
            // The returned task is discarded on purpose. The loop ends by itself on "authorized",
            // "expired" or cancellation; a failed status check is retried after the next wait.
            _ = PollTelegramSessionStatusAsync(_tgSessionToken, _tgPollCts.Token);
        }
        catch (Exception ex)
        {
            // On failure the panel is closed first, because CancelTelegramLogin hides the status
            // text and ShowError would otherwise be hidden again.
            CancelTelegramLogin();
            ShowError("Не удалось создать сессию Telegram: " + ex.Message);
        }
    }

    private void CancelTelegramLogin()
    {
        // Stops the poll loop. Its Task.Delay then throws OperationCanceledException, which the
        // loop swallows.
        _tgPollCts?.Cancel();
        _tgPollCts = null;

        TelegramPanel.Visibility = Visibility.Collapsed;
        TelegramBotLinkPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        TabLoginBtn.IsEnabled = true;
        TabRegisterBtn.IsEnabled = true;
        StatusMessageText.Visibility = Visibility.Collapsed;
    }

    private void CancelTelegramLogin_Click(object sender, RoutedEventArgs e)
    {
        CancelTelegramLogin();
    }

    private async void TelegramBotHyperlink_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_tgBotUsername))
        {
            try
            {
                // Opens the bot's plain web page without the start token. Launch failures are
                // ignored.
                var botUri = new Uri($"https://t.me/{_tgBotUsername}");
                await Launcher.LaunchUriAsync(botUri);
            }
            catch { }
        }
    }

    private async void OpenTelegramBtn_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_tgBotUsername) || string.IsNullOrEmpty(_tgSessionToken)) return;

        string botDeepLinkApp = $"tg://resolve?domain={_tgBotUsername}&start={_tgSessionToken}";
        string botLinkWeb = $"https://t.me/{_tgBotUsername}?start={_tgSessionToken}";

        try
        {
            // LaunchUriAsync returns false when nothing handled the URI, so the web link is tried
            // next. An exception takes the same fallback below.
            if (!await Launcher.LaunchUriAsync(new Uri(botDeepLinkApp)))
            {
                await Launcher.LaunchUriAsync(new Uri(botLinkWeb));
            }
        }
        catch (Exception)
        {
            try
            {
                await Launcher.LaunchUriAsync(new Uri(botLinkWeb));
            }
            catch { }
        }
    }

    private async void SubmitTelegramOtpBtn_Click(object sender, RoutedEventArgs e)
    {
        var code = TelegramOtpInput.Text.Trim();
        if (string.IsNullOrEmpty(code))
        {
            ShowError("Введите код подтверждения");
            return;
        }

        // Polling stops before the code is checked so a concurrent "authorized" status cannot
        // raise LoginSuccessful a second time.
        _tgPollCts?.Cancel();
        _tgPollCts = null;

        SetLoading(true);

        try
        {
            var success = await _apiClient.LoginWithTelegramOtpAsync(code);
            if (success)
            {
                LoginSuccessful?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowError("Неверный код Telegram");
                // After a wrong code, polling resumes under a fresh token source with the same
                // session token. The catch branch below does the same.
                if (_tgSessionToken != null)
                {
                    _tgPollCts = new System.Threading.CancellationTokenSource();
                    _ = PollTelegramSessionStatusAsync(_tgSessionToken, _tgPollCts.Token);
                }
            }
        }
        catch (Exception ex)
        {
            ShowError("Ошибка: " + ex.Message);
            if (_tgSessionToken != null)
            {
                _tgPollCts = new System.Threading.CancellationTokenSource();
                _ = PollTelegramSessionStatusAsync(_tgSessionToken, _tgPollCts.Token);
            }
        }
        finally
        {
            // Re-enables the inputs. Because TelegramPanel is still visible, SetLoading keeps the
            // tabs disabled.
            SetLoading(false);
        }
    }

    private async System.Threading.Tasks.Task PollTelegramSessionStatusAsync(string token, System.Threading.CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The wait comes before each check, so the first status request happens two
                // seconds after the poll starts. A cancel during the wait ends the loop at once.
                await System.Threading.Tasks.Task.Delay(2000, ct);
                TelegramSessionStatusResponse status;
                // A failed check (network or server error) is tried again after the next wait.
                try { status = await _apiClient.GetTelegramSessionStatusAsync(token); }
                catch (Exception) { continue; }
                // Only the exact strings "authorized" and "expired" end the loop; any other status
                // just waits for the next round.
                if (status.Status == "authorized")
                {
                    // The event is raised through the page's DispatcherQueue so that handlers run
                    // on its UI thread.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        LoginSuccessful?.Invoke(this, EventArgs.Empty);
                    });
                    return;
                }
                else if (status.Status == "expired")
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        // The panel is closed before the error is shown, because
                        // CancelTelegramLogin hides the status text.
                        CancelTelegramLogin();
                        ShowError("Сессия авторизации Telegram истекла.");
                    });
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }
}
