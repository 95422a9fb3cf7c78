using System;
using System.Collections.Generic;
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

        public MainWindow()
        {
            InitializeComponent();

            if (((App)Application.Current).ApiClient.IsAuthenticated)
                ShowPages();
            else
                ShowLogin();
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
        /// Opens Settings with the update result as its navigation parameter.
        /// </summary>
        public void NavigateToSettingsPage(UpdateCheckResult result)
        {
            if (NavView.Visibility != Visibility.Visible) ShowPages();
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
