using System.Windows;
using System.Windows.Controls;

namespace DALNELIO.COM.Universal.WPF.UI.Common
{
    /// <summary>
    /// The small window shown while a download runs.
    /// </summary>
    public class Loader : Window
    {
        public Loader()
        {
            Title = "DALNELIO-COM Universal";
            Content = new TextBlock { Text = "Loading, please wait...", Margin = new Thickness(24) };
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
