/*
 * Modal dialog that collects one card's details for a card holder and returns them through public
 * properties once DialogResult is true. Add mode forces the new card to be enabled; Edit mode
 * fills the fields from the given card and locks the card number. The access group box appears
 * only when a groups list is passed. Its items are added in the list's order, so the selected
 * index maps straight back to an AccessGroupID. OK validates the input, pads the number to ten
 * digits and copies the values into the properties.
 */
using AccessControlLibrary;
using AccessControlLibrary.AccessController;
using VelraVia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for AddCardWindow.xaml
    /// </summary>
    public partial class AddCardWindow : Window
    {
        /// <summary>
        /// Index-aligned with cbAuthority.Items; both are filled in the same loop.
        /// </summary>
        private List<AccessGroup> _groups;
        /// <summary>
        /// Set only in Edit mode; stays 0 for Add.
        /// </summary>
        public int CardID { get; set; }
        public int CardNumber { get; set; }
        /// <summary>
        /// Stays 0 when no groups list was passed, because the panel is then hidden.
        /// </summary>
        public int CardAccessGroupID { get; set; }
        public DateTime CardExpiry { get; set; }
        public bool CardEnabled { get; set; }

        /// <summary>
        /// card is required for Edit mode, because its fields are read there; Add mode ignores it.
        /// </summary>
        public AddCardWindow(WindowTypeEnum type, UserAccess user, List<AccessGroup> groups = null, Card card = null)
        {
            InitializeComponent();
            if (groups != null)
            {
                _groups = groups;
                for (int i = 0; i < _groups.Count; i++)
                {
                    cbAuthority.Items.Add(_groups[i].Group);
                }
            }
            else
            {
                spAuthority.Visibility = Visibility.Collapsed;
            }
            switch (type)
            {
                case WindowTypeEnum.Add:
                    Title = "Add Card - " + user.Firstname + " " + user.Surname;
                    // New cards start enabled, and the check box is locked so the user cannot
                    // switch that off here.
                    cbEnabled.IsChecked = true;
                    cbEnabled.IsEnabled = false;
                    dateExpiry.SelectedDate = new DateTime(2099, 1, 1, 23, 59, 0);
                    break;
                case WindowTypeEnum.Edit:
                    CardID = card.CardID;
                    Title = "Edit Card - " + user.Firstname + " " + user.Surname;
                    cbEnabled.IsChecked = card.Enabled;
                    cbEnabled.IsEnabled = true;
                    txtCardNumber.IsEnabled = false;

                    // Pads to ten digits, e.g. 12345 becomes "0000012345".
                    txtCardNumber.Text = card.CardNumber.ToString("0000000000");
                    dateExpiry.SelectedDate = card.ExpiryDate;
                    if (groups != null)
                        cbAuthority.SelectedIndex = _groups.FindIndex(a => a.AccessGroupID == card.AccessGroupID);
                    break;
            }

            topBar.AttachWindow(this);
            txtCardNumber.Focus();
        }

        private void CardReader_OnCardReaderDataReceived(Dictionary<string, string> e)
        {
            // Dispatcher.Invoke moves the text update onto the UI thread, so the reader can call
            // this from any thread; the "CardId" value is reformatted to ten digits.
            Dispatcher.Invoke(() =>
            {
                txtCardNumber.Text = Convert.ToInt32(e["CardId"]).ToString("0000000000");
            });
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled while validating to block repeat clicks, and every exit
            // path below re-enables them.
            btnOk.IsEnabled = btnCancel.IsEnabled = false;

            // Every check runs even if an earlier one fails, because the list is built in full
            // before All inspects it.
            List<bool> errorCheck = new List<bool>()
            {
                Helpers.ValidateText("Card Number",txtCardNumber.Text),
                Helpers.IsNumber("Card Number",txtCardNumber.Text),
                Helpers.ValidateText("Card Expiry",dateExpiry.Text),
                dateExpiry.SelectedDate.HasValue
            };

            // The access level is validated only when the panel is visible, that is, when groups
            // were passed.
            if (spAuthority.Visibility == Visibility.Visible)
            {
                errorCheck.Add(Helpers.ValidateComboBox("Access Level", cbAuthority.SelectedIndex, 0));
            }

            if (errorCheck.All(x => x) == false)
            {
                btnOk.IsEnabled = btnCancel.IsEnabled = true;
                return;
            }
            // Shorter input is zero-padded, e.g. "42" becomes "0000000042"; the numeric value
            // stays the same, and only the displayed text changes.
            if (txtCardNumber.Text.Length < 10)
            {
                txtCardNumber.Text = Convert.ToInt32(txtCardNumber.Text).ToString("0000000000");
            }

            CardNumber = Convert.ToInt32(txtCardNumber.Text);
            CardEnabled = cbEnabled.IsChecked.Value;
            CardExpiry = dateExpiry.SelectedDate.Value;
            if (spAuthority.Visibility == Visibility.Visible)
            {
                // Relies on the index alignment between cbAuthority and _groups to turn the
                // selection into an ID.
                CardAccessGroupID = _groups[cbAuthority.SelectedIndex].AccessGroupID;
            }

            DialogResult = true;
            btnOk.IsEnabled = btnCancel.IsEnabled = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves every result property at its earlier value; callers should read them
            // only after a true result.
            DialogResult = false;
            Close();
        }
    }
}
