using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelraVia
{
    /// <summary>
    /// Caption bar for windows with WindowStyle=None: shows the window's title, drags the window,
    /// minimises and closes it.
    /// </summary>
    public partial class TopWindowBar : UserControl
    {
        private Window window;

        public TopWindowBar()
        {
            InitializeComponent();
        }

        public void AttachWindow(Window window)
        {
            this.window = window;
            txtTitle.Text = window.Title;
            // Dialogs that can't be minimised get no minimise button.
            btnMinimise.Visibility = window.ResizeMode == ResizeMode.NoResize ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Bar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (window != null && e.ButtonState == MouseButtonState.Pressed)
            {
                if (window.WindowState == WindowState.Maximized)
                    window.WindowState = WindowState.Normal;
                window.DragMove();
            }
        }

        private void BtnMinimise_Click(object sender, RoutedEventArgs e)
        {
            if (window != null)
                window.WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            window?.Close();
        }
    }
}
