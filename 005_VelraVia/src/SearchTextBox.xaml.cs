using System;
using System.Windows.Controls;

namespace VelraVia
{
    /// <summary>
    /// A search field. SearchTextChanged carries the text (never null) whenever the user types and
    /// whenever SearchText is set, even to the text it already holds.
    /// </summary>
    public partial class SearchTextBox : UserControl
    {
        private bool isSetting;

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
                isSetting = true;
                txtSearch.Text = value ?? string.Empty;
                isSetting = false;
                SearchTextChanged?.Invoke(this, txtSearch.Text);
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!isSetting)
                SearchTextChanged?.Invoke(this, txtSearch.Text ?? string.Empty);
        }
    }
}
