using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using H.NotifyIcon.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PeldaRel.Services;
using PeldaRel.Views;

namespace PeldaRel
{
    /// <summary>
    /// The main window: the sign-in page until someone is signed in, then the pages behind a
    /// NavigationView.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        private static readonly Dictionary<string, Type> Pages = new()
        {
            ["Dashboard"] = typeof(DashboardPage),
            ["Servers"] = typeof(ServersPage),
            ["SplitTunneling"] = typeof(SplitTunnelingPage),
            ["Support"] = typeof(SupportPage),
            ["Billing"] = typeof(BillingPage),
            ["Debug"] = typeof(DebugPage),
            ["Settings"] = typeof(SettingsPage)
        };

        private bool _navigationLocked;
        private bool _firstActivation = true;
        private bool _quitting;
        private TrayIconWithContextMenu _trayIcon;

        [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadImage(IntPtr instance, string name, uint type, int width, int height, uint load);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hwnd, int command);

        public MainWindow()
        {
            InitializeComponent();
            CreateTrayIcon();
            Activated += MainWindow_Activated;
            AppWindow.Closing += AppWindow_Closing;

            if (((App)Application.Current).ApiClient.IsAuthenticated)
                ShowPages();
            else
                ShowLogin();
        }

        /// <summary>
        /// The first activation marks the window for a second launch to find and applies
        /// "start minimized".
        /// </summary>
        private void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
        {
            if (!_firstActivation) return;
            _firstActivation = false;
            if (OperatingSystem.IsWindows())
                MainWindowActivation.Register(Handle);

            var app = (App)Application.Current;
            if (!app.StartMinimized) return;
            if (_trayIcon != null && app.MinimizeToTray)
                HideToTray();
            else if (AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Minimize();
        }

        /// <summary>
        /// The tray icon exists on Windows only; elsewhere closing the window quits.
        /// </summary>
        private void CreateTrayIcon()
        {
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                var tray = new TrayIconWithContextMenu
                {
                    Icon = LoadImage(IntPtr.Zero, Path.Combine(AppContext.BaseDirectory, "Assets", "TrayIcon.ico"), 1, 0, 0, 0x10 | 0x40),
                    ToolTip = "FenteTo"
                };
                tray.ContextMenu = new PopupMenu();
                tray.ContextMenu.Items.Add(new PopupMenuItem("Выход", (_, _) => DispatcherQueue.TryEnqueue(() => _ = QuitAsync())));
                tray.MessageWindow.MouseEventReceived += (_, e) =>
                {
                    if (e.MouseEvent == MouseEvent.IconLeftMouseUp)
                        DispatcherQueue.TryEnqueue(() => MainWindowActivation.TryActivate(Environment.ProcessId));
                };
                tray.Create();
                _trayIcon = tray;
            }
            catch
            {
                _trayIcon = null;
            }
        }

        private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            if (_quitting) return;
            args.Cancel = true;
            if (_trayIcon != null && ((App)Application.Current).MinimizeToTray)
            {
                HideToTray();
                return;
            }
            await QuitAsync();
        }

        /// <summary>
        /// The window's Win32 handle under Uno's Win32 host (WindowNative.GetWindowHandle gives
        /// Uno's window id there); zero elsewhere.
        /// </summary>
        private IntPtr Handle => (Uno.UI.Xaml.WindowHelper.GetNativeWindow(this) as Uno.UI.NativeElementHosting.Win32NativeWindow)?.Hwnd ?? IntPtr.Zero;

        /// <summary>
        /// Hidden through its handle (0 is SW_HIDE); the tray icon's click shows it again.
        /// </summary>
        private void HideToTray() => ShowWindow(Handle, 0);

        /// <summary>
        /// A live tunnel is taken down before the app exits, so no core outlives it.
        /// </summary>
        private async Task QuitAsync()
        {
            _quitting = true;
            try { await VpnManager.Instance.DisconnectAsync(); } catch { }
            _trayIcon?.Dispose();
            Application.Current.Exit();
        }

        private void ShowLogin()
        {
            NavView.Visibility = Visibility.Collapsed;
            LoginFrame.Visibility = Visibility.Visible;
            LoginFrame.Navigate(typeof(LoginPage));
            if (LoginFrame.Content is LoginPage login)
                login.LoginSuccessful += (_, _) => ShowPages();
        }

        private void ShowPages()
        {
            LoginFrame.Visibility = Visibility.Collapsed;
            LoginFrame.Content = null;
            NavView.Visibility = Visibility.Visible;
            NavView.SelectedItem = NavView.MenuItems[0];
        }

        private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            if (_navigationLocked) return;
            if (args.SelectedItem is NavigationViewItem item && item.Tag is string tag && Pages.TryGetValue(tag, out var page)
                && ContentFrame.CurrentSourcePageType != page)
            {
                ContentFrame.Navigate(page);
            }
        }

        /// <summary>
        /// Opens Settings with the update result as its navigation parameter; before sign-in it
        /// takes the sign-in page's place, so the other pages stay closed.
        /// </summary>
        public void NavigateToSettingsPage(UpdateCheckResult result)
        {
            if (NavView.Visibility != Visibility.Visible)
            {
                LoginFrame.Navigate(typeof(SettingsPage), result);
                return;
            }
            _navigationLocked = true;
            NavView.SelectedItem = SettingsItem;
            _navigationLocked = false;
            ContentFrame.Navigate(typeof(SettingsPage), result);
        }

        /// <summary>
        /// A mandatory update keeps the user on Settings until it is installed.
        /// </summary>
        public void LockNavigationForMandatoryUpdate()
        {
            _navigationLocked = true;
            NavView.IsPaneVisible = false;
            foreach (var item in NavView.MenuItems)
                if (item is NavigationViewItem navItem) navItem.IsEnabled = false;
        }
    }
}
