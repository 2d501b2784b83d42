using System;
using System.Windows.Controls;

namespace VelraVia
{
    /// <summary>
    /// A search field. SearchTextChanged carries the text (never null) whenever it changes, by
    /// typing or by setting SearchText.
    /// </summary>
    public partial class SearchTextBox : UserControl
    {
        public event EventHandler<string> SearchTextChanged;

        public SearchTextBox()
        {
            InitializeComponent();
        }

        public string SearchText
        {
            get
            {
                return txtSearch.Text;
            }
            set
            {
                txtSearch.Text = value ?? string.Empty;
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchTextChanged?.Invoke(this, txtSearch.Text ?? string.Empty);
        }
    }
}
