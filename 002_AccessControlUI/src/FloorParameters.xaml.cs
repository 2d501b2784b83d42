/*
 * Edits one floor's active flag and description in a modal dialog. The constructor copies the
 * floor into the controls. OK normalises and validates the description, writes it into the same
 * Floor object and saves it through LiftControlDatabaseManager. The Checked and Unchecked handlers
 * keep the group box enabled only while the floor is active.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AccessControlLibrary.LiftController;
using VelraVia;
using VelraVia.MessageBox;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for FloorParameters.xaml
    /// </summary>
    public partial class FloorParameters : Window
    {
        private Floor floor;

        public FloorParameters(Floor floor)
        {
            InitializeComponent();

            this.floor = floor;

            cbActiveDoor.IsChecked = floor.Active;
            gb.IsEnabled = cbActiveDoor.IsChecked.Value;
            txtDoorNumber.Text = floor.FloorNumber.ToString();
            txtDescription.Text = floor.Description;
            topBar.AttachWindow(this);
        }
        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled while the save is awaited, so neither can be pressed again
            // mid-save. Each exit path turns them back on.
            btnOk.IsEnabled = btnCancel.IsEnabled = false;
            bool active = cbActiveDoor.IsChecked.Value;
            // An inactive floor always gets the description "Inactive". A floor switched back on
            // that still reads "Inactive" gets a default name instead, for example "Floor 3" for
            // floor number 3.
            txtDescription.Text = active ? txtDescription.Text : "Inactive";
            txtDescription.Text = active && txtDescription.Text == "Inactive" ? "Floor " + floor.FloorNumber.ToString() : txtDescription.Text;

            // Every check in the list must pass. Currently it holds only the description check. On
            // failure the window stays open with the rewritten text.
            if (new System.Collections.Generic.List<bool>
            {
                Helpers.ValidateText("Floor Description", txtDescription.Text),
            }.All(x => x == true) == false)
            {
                btnOk.IsEnabled = btnCancel.IsEnabled = true;
                return;
            }

            // The Floor object passed in is changed in place before the save, so the caller's
            // object holds the new values even if the save fails.
            floor.Active = active;
            floor.Description = txtDescription.Text;

            if ((await LiftControlDatabaseManager.UpdateFloor(floor)) != null)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                var messageBox = new SoltedexMessageBoxV2("Soltedex Access Control - Controller", "Error Updating Controller",
                    "Could not update controller settings.");
                messageBox.ShowDialog();
                // Setting DialogResult on a modal window closes it, so a failed save also ends the
                // dialog, with false.
                DialogResult = false;
            }

            btnOk.IsEnabled = btnCancel.IsEnabled = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void cbActiveDoor_Checked(object sender, RoutedEventArgs e)
        {
            gb.IsEnabled = true;
        }

        private void cbActiveDoor_Unchecked(object sender, RoutedEventArgs e)
        {
            gb.IsEnabled = false;
        }
    }
}
