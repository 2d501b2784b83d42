using System.Windows;

namespace VelraVia
{
    /// <summary>
    /// A message window that shows a busy indicator while work runs.
    /// </summary>
    public class SoltedexLoadingMessageBox : Window
    {
        public SoltedexLoadingMessageBox()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new SoltedexLoadingControl { Width = 40, Height = 40, Margin = new Thickness(20) };
        }
    }
}
