using System.Windows;
using System.Windows.Controls;
using BranoVio.ViewModels.Settings;

namespace BranoVio
{
    /// <summary>The settings dialog; its state is a SettingsViewModel.</summary>
    public partial class SettingsWindow
    {
        public SettingsWindow()
        {
            InitializeComponent();
            DataContextChanged += (s, e) => EwsPasswordBox.Password = ViewModel.EwsPassword;
        }

        private SettingsViewModel ViewModel
        {
            get { return (SettingsViewModel)DataContext; }
        }

        // A PasswordBox cannot be bound, so its value is handed on here.
        private void EwsPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null && ViewModel.EwsPassword != EwsPasswordBox.Password)
            {
                ViewModel.EwsPassword = EwsPasswordBox.Password;
            }
        }
    }
}
