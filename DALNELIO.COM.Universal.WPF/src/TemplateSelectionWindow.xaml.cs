/*
 * Template selection dialog that shuts the whole application down when it is closed while no
 * template is active. Exit raises canClose around the call to Close, so closing from code after a
 * template has been chosen or created skips that shutdown.
 */
using DALNELIO.COM.Universal.Services;
using Lanrelia.Infrastructure;
using System.ComponentModel;
using System.Windows;

namespace DALNELIO.COM.Universal.WPF
{
    public partial class TemplateSelectionWindow : Window
    {
        private bool canClose;
        private readonly ActiveTemplateService templateService;

        public TemplateSelectionWindow()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            templateService = ServiceLocator.Get<ActiveTemplateService>();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (templateService.ActiveTemplate == null && !canClose)
            {
                Application.Current.Shutdown();
            }
        }

        internal void Exit()
        {
            canClose = true;
            Close();
            // Resetting the flag means a later close made by the user is checked again.
            canClose = false;
        }
    }
}
