/*
 * Exposes the Settings object owned by SettingsService for binding, so bound edits change that
 * object directly. The save command calls SaveSettings and then closes the window; the exit
 * command only closes it.
 */
using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.Services;
using Lanrelia.Infrastructure;
using System.Windows.Input;

namespace DALNELIO.COM.Universal.WPF
{
    public class SettingsViewModel : BindableBase
    {
        private readonly SettingsService settingsService;

        public SettingsViewModel()
        {
            settingsService = ServiceLocator.Get<SettingsService>();

            SaveSettingsCommand = new RelayCommand(x => { settingsService.SaveSettings(); Exit(x); });
            ExitCommand = new RelayCommand(x => Exit(x));
        }

        public Settings Settings => settingsService.Settings;

        public ICommand SaveSettingsCommand { get; }
        public ICommand ExitCommand { get; }

        /// <summary>
        /// Closes the window only when the command parameter is a SettingsWindow; any other value,
        /// including null, leaves it open.
        /// </summary>
        private void Exit(object obj)
        {
            if (obj is SettingsWindow window)
            {
                window.Close();
            }
        }
    }
}
