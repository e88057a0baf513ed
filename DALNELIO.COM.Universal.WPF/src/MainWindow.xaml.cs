/*
 * Hosts the main view; once loaded, it opens the template dialog through its MainViewModel
 * whenever the registered ActiveTemplateService holds no active template.
 */
using DALNELIO.COM.Universal.Services;
using Lanrelia.Infrastructure;
using System.Windows;

namespace DALNELIO.COM.Universal.WPF
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With no template active, the template window asks for one.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The lookup throws if ActiveTemplateService was never registered, and the cast needs
            // the MainViewModel that App.Application_Startup assigns before Show.
            if (ServiceLocator.Get<ActiveTemplateService>().ActiveTemplate == null)
            {
                ((MainViewModel)DataContext).ShowTemplateDialogCommand.Execute(null);
            }
        }
    }
}
