/*
 * A dialog that shows a title and message with one or two buttons whose visibility and captions
 * come from MessageBoxOption. The first button sets DialogResult to true and closes. The second
 * closes without setting it, so ShowDialog returns false.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelraVia.MessageBox
{
    /// <summary>
    /// Interaction logic for SoltedexMessageBox.xaml
    /// </summary>
    public partial class SoltedexMessageBox : Window
    {
        public enum MessageBoxOption { OK, OKCancel, YesNo }
        public SoltedexMessageBox(string title, string message, MessageBoxOption buttonType)
        {
            InitializeComponent();
            lblTitle.Text = title;
            tbMessage.Text = message;

            // An option value outside the three cases leaves the buttons as the XAML sets them.
            switch (buttonType)
            {
                case MessageBoxOption.OK:
                    btnOk.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Collapsed;
                    btnOk.Content = "OK";
                    break;
                case MessageBoxOption.OKCancel:
                    btnOk.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Visible;
                    btnOk.Content = "OK";
                    btnCancel.Content = "Cancel";
                    break;
                case MessageBoxOption.YesNo:
                    btnOk.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Visible;
                    btnOk.Content = "Yes";
                    btnCancel.Content = "No";
                    break;
            }

            Title = title;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // WPF throws when DialogResult is set on a window opened with Show rather than
            // ShowDialog. The empty catch lets such a window still close.
            try 
            {
                DialogResult = true;
            }
            catch { }
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
