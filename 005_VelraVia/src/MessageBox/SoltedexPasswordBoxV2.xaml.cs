using System.Security;
using System.Windows;
using System.Windows.Media;

namespace VelraVia.MessageBox
{
    /// <summary>
    /// Interaction logic for SoltedexPasswordBoxV2.xaml: asks for a password, which is read back
    /// as a SecureString.
    /// </summary>
    public partial class SoltedexPasswordBoxV2 : Window
    {
        public SecureString Password => pbPassword.SecurePassword;

        public SoltedexPasswordBoxV2(string title, string header, string message, bool isOnTop = false, double scaleMulti = 1)
        {
            InitializeComponent();
            Title = title;
            lblHeader.Text = header;
            tbMessage.Text = message;
            Topmost = isOnTop;
            root.LayoutTransform = new ScaleTransform(scaleMulti, scaleMulti);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
