/*
 * Wraps a VPN server as a bindable item for a flyout list. Name and Protocol read through to
 * Server, while Latency is held separately and is the only property that notifies bound views when
 * it changes.
 */
using PeldaRel.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.AnimatedVisuals;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.ComponentModel;
using System.Net.Http;
using System.Timers;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Pickers;
using Windows.UI.ViewManagement;
using Windows.UI.WindowManagement;
using WinRT.Interop;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using Timer = System.Timers.Timer;

namespace PeldaRel.Views;

public class FlyoutServerItem : INotifyPropertyChanged
{

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Latency
    {
        get => _latency;
        set
        {
            _latency = value;
            // FlagUrl, IsSelectedVisibility and Server raise no notification, so changing them
            // after binding leaves the view stale.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Latency)));
        }
    }

    public VpnServer Server { get; set; }
    /// <summary>
    /// Server must be assigned before Name or Protocol is read, or the read throws
    /// NullReferenceException.
    /// </summary>
    public string Name => Server.Name;
    public string Protocol => Server.Protocol;

    /// <summary>
    /// Placeholder shown until Latency is first set.
    /// </summary>
    string _latency = "Измеряется…";

    public string FlagUrl { get; set; } = "";
    public Visibility IsSelectedVisibility { get; set; } = Visibility.Collapsed;
}
