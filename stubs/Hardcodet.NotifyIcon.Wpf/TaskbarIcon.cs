// STAND-IN for the Hardcodet.NotifyIcon.Wpf package (TaskbarIcon), which NuGet doesn't serve here.
// Only the members the application calls, handed on to Windows Forms' NotifyIcon, which shows the
// tray icon, its balloon tip and, on a right click, the WPF context menu.
using System.Drawing;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info
    }

    /// <summary>An icon in the notification area.</summary>
    public class TaskbarIcon : FrameworkElement, System.IDisposable
    {
        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon();

        public event RoutedEventHandler TrayMouseDoubleClick;

        public TaskbarIcon()
        {
            notifyIcon.DoubleClick += (sender, e) => TrayMouseDoubleClick?.Invoke(this, new RoutedEventArgs());
            notifyIcon.MouseUp += (sender, e) =>
            {
                if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
                {
                    ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                    ContextMenu.IsOpen = true;
                }
            };
            notifyIcon.Visible = Visibility == Visibility.Visible;
        }

        public string ToolTipText
        {
            get { return notifyIcon.Text; }
            set { notifyIcon.Text = value?.Length > 63 ? value.Substring(0, 63) : value; }
        }

        public Icon Icon
        {
            get { return notifyIcon.Icon; }
            set { notifyIcon.Icon = value; }
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            notifyIcon.ShowBalloonTip(5000, title, message, Forms.ToolTipIcon.Info);
        }

        public void Dispose()
        {
            notifyIcon.Dispose();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty)
                notifyIcon.Visible = Visibility == Visibility.Visible;
        }
    }
}
