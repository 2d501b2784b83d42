using System.Windows;

namespace DorleZo
{
    /// <summary>
    /// Interaction logic for SoltedexActivationKeyDialog.xaml: tells the licence state and, where
    /// AllowDropArea is set, takes a dropped licence archive on licenseDrop.
    /// </summary>
    public partial class SoltedexActivationKeyDialog : Window
    {
        public enum MessageBoxOption { Close }

        public SoltedexActivationKeyDialog(string title, string header, string message, MessageBoxOption option)
        {
            InitializeComponent();
            Title = title;
            lblHeader.Text = header;
            tbMessage.Text = message;
            btnClose.Content = option.ToString();
        }

        public bool AllowDropArea
        {
            get { return licenseDrop.Visibility == Visibility.Visible; }
            set { licenseDrop.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
