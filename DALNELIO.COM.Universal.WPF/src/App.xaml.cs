using System.Windows;

namespace DALNELIO.COM.Universal.WPF
{
    public partial class App : Application
    {
        /// <summary>
        /// Services are registered before the main window builds its view model.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            CompositionRoot.Initialize();
            MainWindow = new MainWindow { DataContext = new MainViewModel() };
            MainWindow.Show();
        }
    }
}
