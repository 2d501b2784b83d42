/*
 * Shows and saves three user grid column options (Address, Card Count, Elevator Access) as bits 0
 * to 2 of the integer AppSettings.Config.Layout.UserGridDisplay. LoadState unpacks the setting
 * into a BitArray, the checkboxes and the DisplayOptions dictionary. SetBits_Click rebuilds the
 * bits from the checkboxes. OK stores the bits, saves them, copies them into DisplayOptions and
 * raises LayoutChanged. Cancel restores the checkboxes from DisplayOptions.
 */
using AccessControlUI.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for UserGridDisplayMenu.xaml
    /// </summary>
    public partial class UserGridDisplayMenu : UserControl
    {
        /// <summary>
        /// Holds the working copy of the grid flags; BitConverter gives two bytes for the Int16, so
        /// it has 16 bits, of which only bits 0 to 2 are read.
        /// </summary>
        private BitArray _DisplayConfigBits;

        public event EventHandler<Dictionary<string, bool>> LayoutChanged;
        protected virtual void OnLayoutChanged(Dictionary<string, bool> e)
        {
            EventHandler<Dictionary<string, bool>> handler = LayoutChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Keeps the last saved state under fixed keys; btnCancel_Click indexes these keys
        /// directly, so LoadState must add all three first.
        /// </summary>
        public Dictionary<string, bool> DisplayOptions = new Dictionary<string, bool>();

        public UserGridDisplayMenu()
        {
           
            InitializeComponent();
            LoadState();
            this.Loaded += new RoutedEventHandler(UserGridDisplayMenu_Loaded);
        }

        private void UserGridDisplayMenu_Loaded(object sender, RoutedEventArgs e)
        {
            canvas.Visibility = Visibility.Collapsed;
        }

        void LoadState()
        {
            // With UserGridDisplay set to 5, bits 0 and 2 are set, so Address and Elevator Access
            // are ticked and Card Count is not.
            _DisplayConfigBits = new BitArray(BitConverter.GetBytes((Int16)AppSettings.Config.Layout.UserGridDisplay).ToArray());
            cbAddress.IsChecked = _DisplayConfigBits.Get(0);
            cbCardCount.IsChecked = _DisplayConfigBits.Get(1);
            cbElevator.IsChecked = _DisplayConfigBits.Get(2);

            DisplayOptions.Add("Address", _DisplayConfigBits.Get(0));
            DisplayOptions.Add("Card Count", _DisplayConfigBits.Get(1));
            DisplayOptions.Add("Elevator Access", _DisplayConfigBits.Get(2));
            OnLayoutChanged(DisplayOptions);
        }

        /// <summary>
        /// Puts the checkboxes back to the last saved values, then rebuilds the bit array from them
        /// so the working copy matches.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            cbAddress.IsChecked = DisplayOptions["Address"];
            cbCardCount.IsChecked = DisplayOptions["Card Count"];
            cbElevator.IsChecked = DisplayOptions["Elevator Access"];
            SetBits_Click(sender, e);
            canvas.Visibility = Visibility.Collapsed;
        }

        private async void  btnOk_Click(object sender, RoutedEventArgs e)
        {
            canvas.Visibility = Visibility.Collapsed;
            // Copies the 16 bits into two bytes but stores only the first byte, which holds bits 0
            // to 7, including all three option bits.
            byte[] array = new byte[_DisplayConfigBits.Length / 8];
            _DisplayConfigBits.CopyTo(array, 0);

            AppSettings.Config.Layout.UserGridDisplay = array[0];
            await AppSettings.Save();

            DisplayOptions["Address"] = _DisplayConfigBits.Get(0);
            DisplayOptions["Card Count"] = _DisplayConfigBits.Get(1);
            DisplayOptions["Elevator Access"] = _DisplayConfigBits.Get(2);
            
            OnLayoutChanged(DisplayOptions);
        }
        
        private void SetBits_Click(object sender, RoutedEventArgs e)
        {
            // Clears every bit before setting the three options, so any other bits loaded from the
            // setting are dropped.
            _DisplayConfigBits.SetAll(false);
            _DisplayConfigBits.Set(0, (bool)cbAddress.IsChecked);
            _DisplayConfigBits.Set(1, (bool)cbCardCount.IsChecked);
            _DisplayConfigBits.Set(2, (bool)cbElevator.IsChecked);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (canvas.Visibility != Visibility.Visible)
            {
                canvas.Visibility = Visibility.Visible;
            }
        }
    }
}
