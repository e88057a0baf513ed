/*
 * Settings dialog code-behind that makes the application's main window its owner.
 */
using System.Windows;

namespace DALNELIO.COM.Universal.WPF
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }
    }
}
