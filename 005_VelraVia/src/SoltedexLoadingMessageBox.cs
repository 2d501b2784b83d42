using System.Windows;

namespace VelraVia
{
    /// <summary>
    /// A message window that shows a busy indicator while work runs.
    /// </summary>
    public class SoltedexLoadingMessageBox : Window
    {
    }
}
