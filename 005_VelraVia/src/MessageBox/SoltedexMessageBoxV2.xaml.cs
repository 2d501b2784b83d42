using System.Windows;
using System.Windows.Media;

namespace VelraVia.MessageBox
{
    /// <summary>
    /// Interaction logic for SoltedexMessageBoxV2.xaml: the second version of SoltedexMessageBox,
    /// with an optional header, more button sets and a scale for the whole box.
    /// </summary>
    public partial class SoltedexMessageBoxV2 : Window
    {
        /// <summary>
        /// True once OK or Yes was pressed, false after Cancel, No or Close. Read it where the box
        /// is shown with Show, since DialogResult can only be set on a dialog.
        /// </summary>
        public bool? MessageBoxResult { get; private set; }

        public SoltedexMessageBoxV2(string title, string message, MessageBoxOption options = MessageBoxOption.Ok, double scaleMulti = 1)
            : this(title, title, message, options, scaleMulti)
        {
        }

        /// <summary>
        /// ShowDialog returns true only through OK or Yes; every other button, and closing the
        /// window, returns false.
        /// </summary>
        public SoltedexMessageBoxV2(string title, string header, string message, MessageBoxOption options = MessageBoxOption.Ok, double scaleMulti = 1)
        {
            InitializeComponent();
            Title = title;
            lblHeader.Text = header;
            tbMessage.Text = message;
            root.LayoutTransform = new ScaleTransform(scaleMulti, scaleMulti);

            switch (options)
            {
                case MessageBoxOption.Ok:
                    btnOk.Content = "OK";
                    btnCancel.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxOption.ErrorOk:
                    btnOk.Content = "OK";
                    btnCancel.Visibility = Visibility.Collapsed;
                    lblHeader.Foreground = Brushes.Firebrick;
                    break;
                case MessageBoxOption.OkCancel:
                    btnOk.Content = "OK";
                    btnCancel.Content = "Cancel";
                    break;
                case MessageBoxOption.YesNo:
                    btnOk.Content = "Yes";
                    btnCancel.Content = "No";
                    break;
                case MessageBoxOption.Close:
                    btnOk.Visibility = Visibility.Collapsed;
                    btnCancel.Content = "Close";
                    break;
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = true;
            // Setting DialogResult throws when the window was opened with Show rather than
            // ShowDialog. The catch lets OK still close in that case.
            try
            {
                DialogResult = true;
            }
            catch { }
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = false;
            Close();
        }
    }
}
