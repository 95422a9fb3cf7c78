using System.ComponentModel;
using PeldaRel.Services;

namespace PeldaRel.Views
{
    /// <summary>
    /// A row of the split tunnelling list; IsChecked raises PropertyChanged so a tick set in code
    /// reaches the check box.
    /// </summary>
    public class AppInfoViewModel : INotifyPropertyChanged
    {
        private bool _isChecked;

        public AppInfo AppInfo { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public AppInfoViewModel(AppInfo appInfo, bool isChecked)
        {
            AppInfo = appInfo;
            _isChecked = isChecked;
        }
    }
}
