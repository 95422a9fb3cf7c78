/*
 * Code-behind for a support page that lists the user's tickets, creates new ones, and shows one
 * ticket's message thread as chat bubbles, all through the app's shared API client.
 * LoadTicketsAsync fills an observable list from the server and writes it to a JSON file under
 * local application data; when the request throws, that file is read back instead and an offline
 * banner appears. Opening a ticket stores its id in _activeTicketId, which LoadChatMessagesAsync
 * and SendReplyButton_Click then use. A generation counter keeps a slow chat load from drawing
 * over a newer one.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PeldaRel.Services;
using System;
using System.Net.Http;
using System.Collections.Generic;
using Windows.System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json;

namespace PeldaRel.Views;

public sealed partial class SupportPage : Page
{
    /// <summary>
    /// Comes from the running App instance, so this page shares one client with the rest of the
    /// application.
    /// </summary>
    private readonly FenteToClient _apiClient;
    /// <summary>
    /// Id of the ticket whose chat is open; BackToTicketsList_Click resets it to 0 when the list is
    /// shown again.
    /// </summary>
    private int _activeTicketId = 0;
    private string _activeTicketStatus = "OPEN";
    /// <summary>
    /// Incremented by each chat load; a load whose captured value no longer matches has been
    /// superseded and drops its results.
    /// </summary>
    private int _chatLoadGeneration;
    /// <summary>
    /// Bound as the ListView source in the constructor, so adding or clearing items updates the
    /// list on screen directly.
    /// </summary>
    private readonly ObservableCollection<TicketViewModel> _ticketsList = new();
    private const string TicketsCacheFilename = "local_tickets.json";

    public SupportPage()
    {
        this.InitializeComponent();
        _apiClient = ((App)Microsoft.UI.Xaml.Application.Current).ApiClient;
        TicketsListView.ItemsSource = _ticketsList;

        this.Loaded += SupportPage_Loaded;
    }

    /// <summary>
    /// Any failure, such as a missing folder, unreadable file or invalid JSON, ends in the catch
    /// and yields an empty list, as does a file whose JSON deserializes to null.
    /// </summary>
    private List<Ticket> LoadLocalTickets()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo");
            var path = Path.Combine(dir, TicketsCacheFilename);
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<List<Ticket>>(json) ?? new List<Ticket>();
            }
        }
        catch { }
        return new List<Ticket>();
    }

    /// <summary>
    /// Rewrites the whole cache file with the given list; errors are swallowed, so a failed write
    /// leaves the previous file as it was.
    /// </summary>
    private void SaveLocalTickets(List<Ticket> list)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var path = Path.Combine(dir, TicketsCacheFilename);
            string json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch { }
    }

    private async void SupportPage_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadTicketsAsync();
    }

    /// <summary>
    /// Every visibility is reset and the list is cleared first, so a reload never shows leftover
    /// items or a stale banner.
    /// </summary>
    private async Task LoadTicketsAsync()
    {
        TicketsLoadingRing.Visibility = Visibility.Visible;
        EmptyTicketsPanel.Visibility = Visibility.Collapsed;
        TicketsListView.Visibility = Visibility.Collapsed;
        OfflineWarningBanner.Visibility = Visibility.Collapsed;
        _ticketsList.Clear();

        try
        {
            var list = await _apiClient.GetTicketsAsync();
            // Highest id comes first: server ids 3, 7, 5 become 7, 5, 3, and this same order is
            // what gets cached.
            var sortedList = list.OrderByDescending(t => t.Id).ToList();
            foreach (var t in sortedList)
            {
                _ticketsList.Add(new TicketViewModel(t));
            }
            SaveLocalTickets(sortedList);
        }
        catch (Exception)
        {
            // Если сервер вернул 500/ошибку, читаем кэш локально и показываем баннер!
            var cachedList = LoadLocalTickets();
            var sortedCache = cachedList.OrderByDescending(t => t.Id).ToList();
            foreach (var t in sortedCache)
            {
                _ticketsList.Add(new TicketViewModel(t));
            }
            // Shown even when the cache is empty, so the user sees both the offline banner and the
            // empty panel.
            OfflineWarningBanner.Visibility = Visibility.Visible;
        }
        finally
        {
            TicketsLoadingRing.Visibility = Visibility.Collapsed;
            // Runs after either branch and picks the empty panel or the list based only on how
            // many items were added.
            if (_ticketsList.Count == 0)
            {
                EmptyTicketsPanel.Visibility = Visibility.Visible;
                TicketsListView.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyTicketsPanel.Visibility = Visibility.Collapsed;
                TicketsListView.Visibility = Visibility.Visible;
            }
        }
    }

    private void NewTicketButton_Click(object sender, RoutedEventArgs e)
    {
        // Each opening clears the previous subject and text and selects the first reason.
        NewTicketSubjectTextBox.Text = "";
        NewTicketReasonComboBox.SelectedIndex = 0;
        NewTicketTextBox.Text = "";
        NewTicketOverlay.Visibility = Visibility.Visible;
    }

    private void CancelCreateTicket_Click(object sender, RoutedEventArgs e)
    {
        NewTicketOverlay.Visibility = Visibility.Collapsed;
    }

    private async void SubmitCreateTicket_Click(object sender, RoutedEventArgs e)
    {
        string subject = NewTicketSubjectTextBox.Text.Trim();
        string text = NewTicketTextBox.Text.Trim();
        // Both fields must be non-blank after trimming; otherwise the click does nothing and the
        // overlay stays open.
        if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(text)) return;

        string selectedReason = "Техническая проблема";
        // If no ComboBoxItem is selected or its content is null, the reason falls back to the
        // default string above.
        if (NewTicketReasonComboBox.SelectedItem is ComboBoxItem item)
        {
            selectedReason = item.Content?.ToString() ?? "Техническая проблема";
        }

        string deviceName = $"Windows Client (PC - {Environment.OSVersion.VersionString})";

        // The overlay is closed before the request, so the dialogs shown afterwards appear over
        // the page itself.
        NewTicketOverlay.Visibility = Visibility.Collapsed;

        try
        {
            var response = await _apiClient.CreateTicketAsync(text, subject, selectedReason, deviceName);
            
            // The response counts as accepted when it carries a positive ticket id or its status
            // is exactly "ok".
            if (response.TicketId > 0 || response.Status == "ok")
            {
                // With only an "ok" status the id becomes 1; the cache step below is then skipped
                // because it requires a server id above 0.
                int newId = response.TicketId > 0 ? response.TicketId : 1; 
                
                // СОХРАНЯЕМ В ЛОКАЛЬНЫЙ КЭШ
                var newTicket = new Ticket
                {
                    Id = newId,
                    Status = "OPEN",
                    CreatedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    LastMessage = text,
                    Subject = subject,
                    Reason = selectedReason,
                    Device = deviceName
                };
                // The new ticket is appended to the cache so it has an offline copy, when the server
                // gave it an id. If the reload below succeeds, that reload overwrites the whole
                // cache with the server list.
                var localList = LoadLocalTickets();
                // The id check prevents a second entry: with TicketId 42 already in the cache,
                // nothing is appended or saved.
                if (response.TicketId > 0 && !localList.Any(t => t.Id == newId))
                {
                    localList.Add(newTicket);
                    SaveLocalTickets(localList);
                }
                
                ContentDialog successDialog = new ContentDialog
                {
                    Title = "Тикет создан",
                    Content = "Ваше обращение успешно отправлено в службу поддержки!",
                    CloseButtonText = "ОК",
                    XamlRoot = this.XamlRoot
                };
                // The dialog is awaited first, so the list reloads only after the user closes it.
                await successDialog.ShowAsync();
                await LoadTicketsAsync();
            }
            else
            {
                // Sends a rejected response to the same error dialog that request exceptions use.
                throw new Exception("Сервер вернул некорректный статус.");
            }
        }
        catch (Exception ex)
        {
            ContentDialog errorDialog = new ContentDialog
            {
                Title = "Ошибка создания тикета",
                Content = $"Не удалось отправить тикет: {ex.Message}",
                CloseButtonText = "ОК",
                XamlRoot = this.XamlRoot
            };
            await errorDialog.ShowAsync();
        }
    }

    private async void OpenTicketDetails_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must hold a TicketViewModel; any other sender or tag is
        // ignored.
        if (sender is Button btn && btn.Tag is TicketViewModel vm)
        {
            _activeTicketId = vm.Id;
            _activeTicketStatus = vm.Ticket.Status;
            
            ChatTicketTitleText.Text = $"Обращение #{vm.Id}";
            ChatTicketStatusText.Text = "СТАТУС: " + vm.StatusText;
            ChatTicketStatusText.Foreground = vm.StatusForegroundBrush;

            // Hides the list and the create button while the chat panel is visible;
            // BackToTicketsList_Click reverses these three changes.
            TicketsListPanel.Visibility = Visibility.Collapsed;
            CreateTicketTopBtn.Visibility = Visibility.Collapsed;
            TicketChatPanel.Visibility = Visibility.Visible;

            await LoadChatMessagesAsync();
        }
    }

    private async Task LoadChatMessagesAsync()
    {
        // Only the latest load fills the chat, so the bubbles of two tickets never mix.
        int generation = ++_chatLoadGeneration;
        // Cleared before the request, so the previous ticket's bubbles vanish at once, even while
        // the new load is still waiting.
        MessagesContainer.Children.Clear();
        try
        {
            var details = await _apiClient.GetTicketDetailAsync(_activeTicketId);
            // A newer load began during the await, so this one leaves the container to it.
            if (generation != _chatLoadGeneration) return;
            foreach (var msg in details.Messages)
            {
                MessagesContainer.Children.Add(CreateMessageBubble(msg));
            }
            
            // The short wait gives layout a chance to measure the new bubbles so ScrollableHeight
            // includes them before scrolling to the bottom.
            await Task.Delay(100);
            ChatScrollViewer.ChangeView(null, ChatScrollViewer.ScrollableHeight, null);
        }
        catch (Exception)
        {
            // A superseded load that fails shows no fallback either.
            if (generation != _chatLoadGeneration) return;
            // Если историю не удалось загрузить, подгружаем из локального кэша
            var localList = LoadLocalTickets();
            // Offline, only the cached last message is known; a ticket missing from the cache gets
            // placeholder text and the current time.
            var ticket = localList.FirstOrDefault(t => t.Id == _activeTicketId);
            
            var msgUser = new TicketMessage
            {
                Text = ticket?.LastMessage ?? "Текст обращения не найден в локальном кэше.",
                IsAdmin = false,
                CreatedAt = ticket?.CreatedAt ?? DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
            };
            MessagesContainer.Children.Add(CreateMessageBubble(msgUser));
            
            var msgAdmin = new TicketMessage
            {
                Text = "[Система]: В данный момент сервер переписки недоступен (ошибка 500). Показано ваше исходное сообщение.",
                IsAdmin = true,
                CreatedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
            };
            MessagesContainer.Children.Add(CreateMessageBubble(msgAdmin));
            
            await Task.Delay(100);
            ChatScrollViewer.ChangeView(null, ChatScrollViewer.ScrollableHeight, null);
        }
    }

    private UIElement CreateMessageBubble(TicketMessage msg)
    {
        var container = new Grid();
        // Admin messages sit on the left and user messages on the right.
        container.HorizontalAlignment = msg.IsAdmin ? Microsoft.UI.Xaml.HorizontalAlignment.Left : Microsoft.UI.Xaml.HorizontalAlignment.Right;
        container.Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 4);

        var backgroundColor = msg.IsAdmin
            ? Windows.UI.Color.FromArgb(0x11, 0xFF, 0xFF, 0xFF)
            : Windows.UI.Color.FromArgb(0x22, 0x0A, 0x84, 0xFF);

        var borderColor = msg.IsAdmin
            ? Windows.UI.Color.FromArgb(0x15, 0xFF, 0xFF, 0xFF)
            : Windows.UI.Color.FromArgb(0x20, 0x0A, 0x84, 0xFF);

        var bubble = new Border
        {
            Background = new SolidColorBrush(backgroundColor),
            BorderBrush = new SolidColorBrush(borderColor),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = msg.IsAdmin
                ? new Microsoft.UI.Xaml.CornerRadius(12, 12, 12, 0)
                : new Microsoft.UI.Xaml.CornerRadius(12, 12, 0, 12),
            Padding = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8),
            MaxWidth = 450
        };

        var content = new StackPanel { Spacing = 4 };
        
        var bodyText = new TextBlock
        {
            Text = msg.Text,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            FontSize = 13.5,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White)
        };
        content.Children.Add(bodyText);

        string timeDisplay = "";
        // An unparsable or null CreatedAt leaves the time blank; a value ending in T14:05:30 is
        // shown as 14:05.
        if (DateTime.TryParse(msg.CreatedAt, out var dt))
        {
            timeDisplay = dt.ToString("HH:mm");
        }

        var timeText = new TextBlock
        {
            Text = timeDisplay,
            FontSize = 9.5,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0x78, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right
        };
        content.Children.Add(timeText);

        bubble.Child = content;
        container.Children.Add(bubble);
        
        return container;
    }

    private void BackToTicketsList_Click(object sender, RoutedEventArgs e)
    {
        TicketChatPanel.Visibility = Visibility.Collapsed;
        TicketsListPanel.Visibility = Visibility.Visible;
        CreateTicketTopBtn.Visibility = Visibility.Visible;
        // The chat is not cleared here; the next opened ticket clears it through
        // LoadChatMessagesAsync.
        _activeTicketId = 0;
    }

    private async void SendReplyButton_Click(object sender, RoutedEventArgs e)
    {
        string text = ReplyInputBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;

        // The input is emptied before the request, and on success the whole thread is reloaded
        // instead of the bubble being appended locally.
        ReplyInputBox.Text = "";
        try
        {
            bool success = await _apiClient.ReplyToTicketAsync(_activeTicketId, text);
            if (success)
            {
                await LoadChatMessagesAsync();
            }
            else
            {
                // A false result is turned into an exception so both failure paths share the catch
                // below.
                throw new Exception("Сервер не принял ответ.");
            }
        }
        catch (Exception ex)
        {
            // The unsent text goes back into the input, so the reply is not lost.
            ReplyInputBox.Text = text;
            ContentDialog errorDialog = new ContentDialog
            {
                Title = "Ошибка отправки",
                Content = $"Не удалось отправить ответ: {ex.Message}",
                CloseButtonText = "ОК",
                XamlRoot = this.XamlRoot
            };
            await errorDialog.ShowAsync();
        }
    }

    private void ReplyInputBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            // Calls the async click handler directly without awaiting it, so each Enter press on a
            // non-blank input starts its own send.
            SendReplyButton_Click(sender, new Microsoft.UI.Xaml.RoutedEventArgs());
        }
    }
}
