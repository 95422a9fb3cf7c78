/*
 * Wraps one VPN server record for display in a list. It exposes the server's address, a flag image
 * path, an emoji, its selection state and a ping value with derived text and colour. The
 * constructor fixes everything except Ping. Setting Ping raises change notifications for Ping,
 * PingText and PingColorBrush together, so bound controls refresh all three. Negative ping values
 * act as status markers rather than times.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PeldaRel.Services;
using System.ComponentModel;
using System;

namespace PeldaRel.Views;

public class VpnServerViewModel : INotifyPropertyChanged
{
    private int _ping;
    public PeldaRel.Services.VpnServer Server { get; }
    public string Emoji { get; }
    public string FlagUrl { get; }
    public string Address => $"{Server.Host}:{Server.Port}";
    public int Ping
    {
        get => _ping;
        set
        {
            // Skipping equal values avoids raising three notifications when nothing changed.
            if (_ping != value)
            {
                _ping = value;
                OnPropertyChanged(nameof(Ping));
                OnPropertyChanged(nameof(PingText));
                OnPropertyChanged(nameof(PingColorBrush));
            }
        }
    }
    /// <summary>
    /// Negative values are markers. -1 shows the estimating text, -2 the in-tunnel check text, and
    /// anything below -2 the no-response text. A real value such as 120 becomes "TCP: 120 мс".
    /// </summary>
    public string PingText => _ping < -2 ? "нет ответа TCP" : (_ping == -2 ? "проверка в туннеле" : (_ping == -1 ? "оценивается..." : $"TCP: {_ping} мс"));
    public Microsoft.UI.Xaml.Media.SolidColorBrush PingColorBrush
    {
        get
        {
            // All negative markers, including -1 and -2, share the gray brush. A new brush is
            // built on every read.
            if (_ping < 0) return new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 134, 134, 139)); // Gray / Pending
            // Thresholds: below 200 ms is green, below 350 ms orange, 350 ms and above red.
            if (_ping < 200) return new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 48, 209, 88)); // Green
            if (_ping < 350) return new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 149, 0)); // Orange
            return new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 69, 58)); // Red
        }
    }
    /// <summary>
    /// Fixed at construction, so ActionText and ActionButtonStyle never change for an instance.
    /// </summary>
    public bool IsSelected { get; }
    public string ActionText => IsSelected ? "Выбрано" : "Выбрать";
    public Style ActionButtonStyle { get; }

    public VpnServerViewModel(PeldaRel.Services.VpnServer server, bool isSelected, int ping)
    {
        Server = server;
        IsSelected = isSelected;
        // Assigns the field directly, so no change events fire during construction.
        _ping = ping;
        Emoji = GetCountryEmoji(server.Name);
        // The country code from LocationNames, with an empty fallback, is inserted into the flag
        // image path.
        FlagUrl = "https://flagcdn.com/w80/" + GetCountryCode(server.Name) + ".png";
        
        // Selected rows take AccentButtonStyle from the application resources. Other rows get a
        // null style, which leaves the button on its default style.
        if (isSelected)
        {
            ActionButtonStyle = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        }
        else
        {
            ActionButtonStyle = null;
        }
    }

    private string GetCountryEmoji(string name)
    {
        // Checked before any keyword, so a name that LocationNames maps to "it" gets the Italian
        // flag.
        if (LocationNames.CountryCode(name, "") == "it") return "🇮🇹";
        var n = name.ToLower();
        // A two-letter code counts only as a whole word, so "sweden" does not match "de".
        bool Code(string code) => System.Text.RegularExpressions.Regex.IsMatch(n, $@"\b{code}\b");
        // Tests run in this order and the first match wins. A name mentioning two countries gets
        // the earlier one, and a name with no match falls through to the globe.
        if (n.Contains("германия") || n.Contains("germany") || Code("de")) return "🇩🇪";
        if (n.Contains("нидерланды") || n.Contains("netherlands") || Code("nl")) return "🇳🇱";
        if (n.Contains("финляндия") || n.Contains("finland") || Code("fi")) return "🇫🇮";
        if (n.Contains("россия") || n.Contains("russia") || Code("ru")) return "🇷🇺";
        if (n.Contains("сша") || n.Contains("usa") || Code("us")) return "🇺🇸";
        if (n.Contains("турция") || n.Contains("turkey") || Code("tr")) return "🇹🇷";
        if (n.Contains("казахстан") || Code("kz")) return "🇰🇿";
        if (n.Contains("франция") || n.Contains("france") || Code("fr")) return "🇫🇷";
        if (n.Contains("польша") || n.Contains("poland") || Code("pl")) return "🇵🇱";
        if (n.Contains("швеция") || n.Contains("sweden") || Code("se")) return "🇸🇪";
        if (n.Contains("япония") || n.Contains("japan") || Code("jp")) return "🇯🇵";
        if (n.Contains("чехия") || n.Contains("czech") || Code("cz")) return "🇨🇿";
        return "🌐";
    }
    private string GetCountryCode(string name)
    {
        return LocationNames.CountryCode(name, "");
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        // The null-conditional invoke does nothing when no handler is attached.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
