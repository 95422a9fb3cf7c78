/*
 * Drives a billing page. On load it fetches the profile through the app-wide API client and fills
 * the labels, status badge, balance, referral data and device-limit slider. The user can then
 * change the device limit, top up the balance, reset devices and activate promo codes. Moving the
 * slider shows a locally computed daily cost, while saving sends the limit to the server and
 * reloads the profile so server values replace the estimate. The _isInitializing flag stops that
 * estimate from overwriting server data during the first load. Actions report results in dialogs
 * or an info bar, and two of them pull a "detail" field out of JSON embedded in exception
 * messages.
 */
using System;
using System.Threading.Tasks;
using PeldaRel.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace PeldaRel.Views;

public sealed partial class BillingPage : Page
{
    /// <summary>
    /// Taken from the running App in the constructor, so every call on this page goes through the
    /// same client instance.
    /// </summary>
    private readonly FenteToClient _apiClient;
    /// <summary>
    /// Passed to CreatePaymentAsync; stays 2 until a payment method button with a numeric Tag is
    /// clicked.
    /// </summary>
    private int _selectedMethodCode = 2;
    /// <summary>
    /// Starts true so slider events raised before or during the first profile load don't replace
    /// the server's daily cost with a local estimate; RecalculateEstimatedCost checks it.
    /// </summary>
    private bool _isInitializing = true;

    public BillingPage()
    {
        InitializeComponent();
        _apiClient = ((App)Application.Current).ApiClient;
        // Loaded can fire again when the page is shown again, and each time the profile is
        // reloaded.
        Loaded += BillingPage_Loaded;
    }

    private async void BillingPage_Loaded(object sender, RoutedEventArgs e)
    {
        _isInitializing = true;
        // Cleared only after the awaited refresh, so the slider value set inside it is not treated
        // as a user edit.
        await RefreshProfileDataAsync();
        _isInitializing = false;
    }

    private async Task RefreshProfileDataAsync()
    {
        // Any failure in the fetch or the UI updates is swallowed, leaving the controls with
        // whatever values they already held.
        try
        {
            var profile = await _apiClient.GetProfileAsync();
            
            // Обновляем данные профиля
            UsernameText.Text = profile.Username;
            EmailText.Text = profile.Email;
            UidText.Text = profile.WebUid;

            // Обновляем статус подписки
            if (profile.Status.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase))
            {
                // Only a status equal to ACTIVE, ignoring case, counts as active; any other value
                // falls to the expired branch.
                SubscriptionStatusText.Text = "АКТИВЕН";
                SubscriptionStatusBadge.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, 0x30, 0xD1, 0x58)); // Полупрозрачный зеленый
                SubscriptionStatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x30, 0xD1, 0x58)); // Яркий зеленый
            }
            else
            {
                SubscriptionStatusText.Text = "ИСТЕК";
                SubscriptionStatusBadge.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, 0xFF, 0x45, 0x3A)); // Полупрозрачный красный
                SubscriptionStatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x45, 0x3A)); // Яркий красный
            }

            // Обновляем баланс
            BalanceText.Text = profile.Balance.ToString("F2");

            // Обновляем реферальную систему
            ReferralCodeText.Text = profile.ReferralCode;
            ReferralCountText.Text = $"Приглашено: {profile.ReferralCount}";

            // Заполняем слайдер текущим значением тарифа
            DeviceLimitSlider.Value = profile.DeviceLimit;
            // Order matters: setting the slider above can raise ValueChanged and, once
            // initialization is over, write an estimate, so assigning the server cost afterward
            // makes the server value win.
            DailyCostText.Text = profile.DailyCost.ToString("F2");
            UpdateDeviceLimitLabel(profile.DeviceLimit);
        }
        catch (Exception)
        {
        }
    }

    private void TariffSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The slider value is a double and the cast truncates it, e.g. 3.7 becomes 3.
        int limit = (int)e.NewValue;
        UpdateDeviceLimitLabel(limit);
        RecalculateEstimatedCost();
    }

    private void UpdateDeviceLimitLabel(int limit)
    {
        // Returns while the named text element is still null, as when the slider raises
        // ValueChanged while InitializeComponent is still building the page.
        if (DeviceLimitValueText == null) return;
        
        string deviceWord;
        // Only exactly 1 and the range 2–4 get their own word forms; 0, 5, 11 and 21 all use the
        // third form.
        if (limit == 1)
            deviceWord = "устройство";
        else if (limit >= 2 && limit <= 4)
            deviceWord = "устройства";
        else
            deviceWord = "устройств";
            
        DeviceLimitValueText.Text = $"{limit} {deviceWord}";
    }

    private void RecalculateEstimatedCost()
    {
        // Skips during the first load, or while the controls are not yet created.
        if (_isInitializing || DeviceLimitSlider == null || DailyCostText == null) return;
        int limit = (int)DeviceLimitSlider.Value;
        // A base of 100 plus 20 for each device above two, divided by 30: a limit of 5 gives (100
        // + 3·20)/30 = 5.33, and limits 1 and 2 both give 100/30 = 3.33.
        double estimatedDailyCost = (100.0 + Math.Max(0, limit - 2) * 20.0) / 30.0;
        DailyCostText.Text = estimatedDailyCost.ToString("F2");
    }

    private async void SaveTariffButton_Click(object sender, RoutedEventArgs e)
    {
        int newLimit = (int)DeviceLimitSlider.Value;
        try
        {
            // The dialog shows DailyCost from the server's response, not the local estimate.
            var response = await _apiClient.UpdateTariffAsync(newLimit);
            
            var dialog = new ContentDialog
            {
                Title = "Тариф обновлен",
                Content = $"Ваш тариф успешно изменен!\nНовая ежедневная стоимость: {response.DailyCost:F2} ₽.",
                CloseButtonText = "ОК",
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();

            // Runs only after the dialog closes, and reloads balance and cost from the server.
            await RefreshProfileDataAsync();
        }
        catch (Exception ex)
        {
            var errorDialog = new ContentDialog
            {
                Title = "Ошибка изменения тарифа",
                Content = $"Не удалось сохранить изменения: {ex.Message}",
                CloseButtonText = "ОК",
                XamlRoot = this.XamlRoot
            };
            await errorDialog.ShowAsync();
        }
    }

    private void CopyReferralCode_Click(object sender, RoutedEventArgs e)
    {
        var dataPackage = new DataPackage
        {
            RequestedOperation = DataPackageOperation.Copy
        };
        // Copies the displayed text, so it holds whatever the last successful refresh put there.
        dataPackage.SetText(ReferralCodeText.Text);
        Clipboard.SetContent(dataPackage);
    }

    private void PaymentMethod_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from non-buttons, or from buttons whose Tag is missing or not an integer, change
        // nothing.
        if (sender is Button button && button.Tag is string tag && int.TryParse(tag, out int code))
        {
            // Both known method buttons are reset before the clicked one is highlighted, so only
            // one shows as selected at a time.
            _selectedMethodCode = code;

            // Сбрасываем подсветку всех кнопок
            PayMethodSbp.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            PayMethodSbp.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x05, 0xFF, 0xFF, 0xFF));

            PayMethodCrypto.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            PayMethodCrypto.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x05, 0xFF, 0xFF, 0xFF));

            // Выделяем выбранную кнопку синей рамкой
            button.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x0A, 0x84, 0xFF));
            button.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, 0x0A, 0x84, 0xFF));
        }
    }

    private async void CreatePaymentButton_Click(object sender, RoutedEventArgs e)
    {
        // Parsing follows the current culture. Empty, non-numeric or below-100 input stops here,
        // before any request is sent.
        if (!double.TryParse(TopUpAmountInput.Text.Trim(), out double amount) || amount < 100)
        {
            var errorDialog = new ContentDialog
            {
                Title = "Некорректная сумма",
                Content = "Минимальная сумма пополнения баланса составляет 100 рублей.",
                CloseButtonText = "ОК",
                XamlRoot = this.XamlRoot
            };
            await errorDialog.ShowAsync();
            return;
        }

        try
        {
            var payResponse = await _apiClient.CreatePaymentAsync(amount, _selectedMethodCode);
            
            if (!string.IsNullOrEmpty(payResponse.PayUrl))
            {
                // Opens the link with the system's default handler. A malformed link makes the Uri
                // constructor throw into the catch below.
                await Windows.System.Launcher.LaunchUriAsync(new Uri(payResponse.PayUrl));
            }
            else
            {
                // A missing link becomes an exception so it reaches the same error dialog as
                // request failures.
                throw new Exception("Сервер не вернул ссылку для оплаты.");
            }
        }
        catch (Exception ex)
        {
            var errorDialog = new ContentDialog
            {
                Title = "Ошибка создания платежа",
                Content = $"Не удалось создать транзакцию: {ex.Message}",
                CloseButtonText = "ОК",
                XamlRoot = this.XamlRoot
            };
            await errorDialog.ShowAsync();
        }
    }

    private async void ResetDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the request runs to block repeated clicks; the finally block turns it
        // back on after success or failure.
        ResetDevicesButton.IsEnabled = false;
        try
        {
            var response = await _apiClient.ResetDevicesAsync();
            
            var dialog = new ContentDialog
            {
                Title = "Сброс устройств",
                Content = response.Message,
                CloseButtonText = "ОК",
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            // Only messages containing "API Error" are parsed. The text from the first '{' is read
            // as JSON, and a string "detail" property replaces the message, e.g. a message ending
            // in {"detail":"X"} shows X.
            string errorMessage = ex.Message;
            // Извлекаем JSON деталь из ответа сервера
            if (errorMessage.Contains("API Error"))
            {
                try
                {
                    // Invalid JSON, trailing text after the object, or a non-string detail makes
                    // this throw, and the empty catch keeps the raw message.
                    int jsonStart = errorMessage.IndexOf('{');
                    if (jsonStart != -1)
                    {
                        using var document = System.Text.Json.JsonDocument.Parse(errorMessage.Substring(jsonStart));
                        if (document.RootElement.TryGetProperty("detail", out var detail))
                        {
                            errorMessage = detail.GetString() ?? errorMessage;
                        }
                    }
                }
                catch { }
            }

            var errorDialog = new ContentDialog
            {
                Title = "Не удалось отвязать устройства",
                Content = errorMessage,
                CloseButtonText = "ОК",
                XamlRoot = this.XamlRoot
            };
            await errorDialog.ShowAsync();
        }
        finally
        {
            ResetDevicesButton.IsEnabled = true;
        }
    }

    private async void ActivatePromoButton_Click(object sender, RoutedEventArgs e)
    {
        string code = PromoCodeInput.Text.Trim();
        // Input that is empty or only whitespace is reported in the info bar without calling the
        // API.
        if (string.IsNullOrEmpty(code))
        {
            PromoResultInfoBar.Severity = InfoBarSeverity.Error;
            PromoResultInfoBar.Title = "Ошибка";
            PromoResultInfoBar.Message = "Введите промокод.";
            PromoResultInfoBar.IsOpen = true;
            return;
        }

        ActivatePromoButton.IsEnabled = false;
        // Hides the previous result so it is not shown while the new request is pending.
        PromoResultInfoBar.IsOpen = false;

        try
        {
            var response = await _apiClient.ActivatePromoCodeAsync(code);
            PromoResultInfoBar.Severity = InfoBarSeverity.Success;
            PromoResultInfoBar.Title = "Успешно";
            PromoResultInfoBar.Message = response.Message;
            PromoResultInfoBar.IsOpen = true;
            
            // Cleared only on success, so a rejected code stays in the box for editing.
            PromoCodeInput.Text = "";
            // Reloads the profile so the values on the page match the server's state after
            // activation.
            await RefreshProfileDataAsync();
        }
        catch (Exception ex)
        {
            string errorMessage = ex.Message;
            // Same detail extraction as the device reset, but it also runs for any message
            // containing '{', not only for "API Error".
            if (errorMessage.Contains("API Error") || errorMessage.Contains("{"))
            {
                try
                {
                    int jsonStart = errorMessage.IndexOf('{');
                    if (jsonStart != -1)
                    {
                        using var document = System.Text.Json.JsonDocument.Parse(errorMessage.Substring(jsonStart));
                        if (document.RootElement.TryGetProperty("detail", out var detail))
                        {
                            errorMessage = detail.GetString() ?? errorMessage;
                        }
                    }
                }
                catch { }
            }

            PromoResultInfoBar.Severity = InfoBarSeverity.Error;
            PromoResultInfoBar.Title = "Ошибка активации";
            PromoResultInfoBar.Message = errorMessage;
            PromoResultInfoBar.IsOpen = true;
        }
        finally
        {
            // The empty-input path returns before the button is disabled, so only started requests
            // reach this re-enable.
            ActivatePromoButton.IsEnabled = true;
        }
    }
}
