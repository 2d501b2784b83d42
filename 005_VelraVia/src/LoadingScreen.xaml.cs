using System.Windows;

namespace VelraVia
{
    /// <summary>
    /// The splash window shown while the application starts. The newest one is Current, so that
    /// later start-up steps can report progress on it and close it.
    /// </summary>
    public partial class LoadingScreen : Window
    {
        public static LoadingScreen Current { get; private set; }

        public LoadingScreen(string title, string subtitle, bool isDebug)
        {
            InitializeComponent();
            Title = title;
            txtTitle.Text = title;
            txtSubtitle.Text = subtitle;
            txtDebug.Visibility = isDebug ? Visibility.Visible : Visibility.Collapsed;
            Current = this;
        }

        public void SetProgressBar(int percent, string text)
        {
            Dispatcher.Invoke(() =>
            {
                progress.Value = percent;
                txtProgress.Text = text;
            });
        }
    }
}
