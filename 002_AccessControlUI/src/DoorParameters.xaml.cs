/*
 * Edits one door's settings in a dialog and sends them both to the physical controller and to the
 * database. The constructor loads and sorts the areas, fills the time lists and copies the door's
 * current values into the form. The OK handler first resets an inactive door to fixed defaults and
 * validates the form. It then writes the form back onto the passed door object, sends the door
 * parameters to the controller through the socket, and saves the door. The dialog closes with a
 * positive result only when both steps succeed or the user chooses to skip the controller upload.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using AccessControlLibrary.AccessController;
using IxviLio;
using VelraVia;
using VelraVia.MessageBox;
using Instruction = IxviLio.Instruction;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for DoorParameters.xaml
    /// </summary>
    public partial class DoorParameters : Window
    {
        /// <summary>
        /// The caller's door; once validation passes, OK changes its properties in place, so the
        /// caller's object carries the edits even if a later step fails.
        /// </summary>
        private readonly Door door;
        /// <summary>
        /// Socket to the door's controller; its ControllerID is also used to look up the controller
        /// description shown in the form.
        /// </summary>
        private readonly AccessControlSocket controller;

        /// <summary>
        /// Areas sorted by description; position i in this list is item i + 1 in the area combo
        /// box, after the blank entry.
        /// </summary>
        private List<Area> areas;

        public DoorParameters(Door door, AccessControlSocket controller)
        {
            #region wpf

            InitializeComponent();//wpf

            #endregion

            this.door = door;

            this.controller = controller;

            //area
            areas = AccessControlManager.ListAreas();
            areas = areas.OrderBy(x => x.Description).ToList();
            // The blank first item stands for "no area"; OK treats index 0 as clearing AreaID.
            cbArea.Items.Add(new ComboBoxItem
            {
                Content = "",
            });
            for (int i = 0; i < areas.Count; i++)
            {
                // Each item carries its Area in Tag so OK can read the AreaID back from the
                // selection.
                cbArea.Items.Add(new ComboBoxItem
                {
                    Content = areas[i].Description,
                    Tag = areas[i],
                });
            }
            //area

            for (int i = 1; i <= 99; i++)
            {
                // Open, out and alarm times are offered from 1 to 99.
                cbOpenTime.Items.Add(i);
                cbOutTime.Items.Add(i);
                cbAlarmTime.Items.Add(i);
            }

            //fill in fields
            cbActiveDoor.IsChecked = door.Active;
            // Only the first group box is set here; the active-checkbox handlers toggle all three.
            gb.IsEnabled = (bool)cbActiveDoor.IsChecked;

            txtController.Text = AccessControlStoredVariables.DoorControllers.Find(c => c.ControllerID == controller.ControllerID).Description;
            txtDoorNumber.Text = door.DoorNumber.ToString();
            txtDescription.Text = door.Description.Trim();
            cbOpenTime.Text = door.OpenTime.ToString();
            cbOutTime.Text = door.OutTime.ToString();
            cbAlarmTime.Text = door.AlarmTime.ToString();

            cb2wayDetection.IsChecked = door.DoubleDirection;
            cbAlarmOpenTooLong.IsChecked = door.AlarmIfOpen;
            cbAlarmOutputDoor.IsChecked = door.AlarmOutputDoor;
            cbAlarmOutputDoorOpenTooLong.IsChecked = door.AlarmOutputIfDoorOpenTooLong;
            cbAlarmOutputInvalidCard.IsChecked = door.AlarmOutputInvalidCard;
            cbAlarmOutputInvalidTime.IsChecked = door.AlarmOutputInvalidTime;

            // Nullable flags are compared with true so that a null stored value shows as
            // unchecked.
            cbEnabledNvrHttp.IsChecked = door.EnableHttpTrigger == true;
            txtNvrHttp.Text = door.HttpTrigger;

            cbEnabledNvrRtsp.IsChecked = door.EnableRtspTrigger == true;
            txtNvrRtsp.Text = door.RtspTrigger;

            cbSuppressTimezone.IsChecked = door.SuppressTimezone == true;
            cbDoorMonitored.IsChecked = door.DoorMonitoring == true;

            // If the stored area is no longer in the list, the area box is left unset.
            if (door.AreaID != null)
            {
                var area = areas.Find(x => x.AreaID == door.AreaID);

                if (area != null)
                {
                    cbArea.Text = area.Description;
                }
            }
            //fill in fields

            topBar.AttachWindow(this);
        }

        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            btnOk.IsEnabled = btnCancel.IsEnabled = false;

            door.Active = (bool) cbActiveDoor.IsChecked;

            // An inactive door is reset to fixed values before validation: description "Inactive",
            // open and out time 5, alarm time 10, and no area.
            txtDescription.Text = door.Active ? txtDescription.Text : "Inactive";
            cbOpenTime.Text = door.Active ? cbOpenTime.Text : "5";
            cbOutTime.Text = door.Active ? cbOutTime.Text : "5";
            cbAlarmTime.Text = door.Active ? cbAlarmTime.Text : "10";

            if (!door.Active)
            {
                cbArea.SelectedIndex = 0;
            }
            
            // A door that is active again but still named "Inactive" gets a default name, e.g.
            // door 3 becomes "Door 3".
            txtDescription.Text = door.Active && txtDescription.Text == "Inactive" ? "Door " + door.DoorNumber : txtDescription.Text;

            // All four checks run because the list is built before All is evaluated. On failure,
            // only Active has already been written to the door.
            if (new List<bool>
            {
                Helpers.ValidateText("Door Description", txtDescription.Text),
                Helpers.IsNumber("Door Open Time", cbOpenTime.Text),
                Helpers.IsNumber("Door Out Time", cbOutTime.Text),
                Helpers.IsNumber("Alarm Time", cbAlarmTime.Text)
            }.All(x => x) == false)
            {
                btnOk.IsEnabled = btnCancel.IsEnabled = true;
                return;
            }

            door.Description = txtDescription.Text.Trim();
            door.OpenTime = Convert.ToInt32(cbOpenTime.Text);
            door.OutTime = Convert.ToInt32(cbOutTime.Text);
            door.AlarmTime = Convert.ToInt32(cbAlarmTime.Text);

            door.DoubleDirection = cb2wayDetection.IsChecked;
            door.AlarmIfOpen = cbAlarmOpenTooLong.IsChecked;
            door.AlarmOutputDoor = cbAlarmOutputDoor.IsChecked;
            door.AlarmOutputIfDoorOpenTooLong = cbAlarmOutputDoorOpenTooLong.IsChecked;
            door.AlarmOutputInvalidCard = cbAlarmOutputInvalidCard.IsChecked;
            door.AlarmOutputInvalidTime = cbAlarmOutputInvalidTime.IsChecked;

            // Index 0 is the blank item, so only a real area selection sets AreaID; anything else
            // clears it.
            if (cbArea.SelectedIndex > 0)
            {
                door.AreaID = ((cbArea.SelectedItem as ComboBoxItem).Tag as Area).AreaID;
            }
            else
            {
                door.AreaID = null;
            }

            door.EnableHttpTrigger = cbEnabledNvrHttp.IsChecked;
            door.HttpTrigger = txtNvrHttp.Text;
            door.EnableRtspTrigger = cbEnabledNvrRtsp.IsChecked;
            door.RtspTrigger = txtNvrRtsp.Text;

            door.SuppressTimezone = cbSuppressTimezone.IsChecked;
            door.DoorMonitoring = cbDoorMonitored.IsChecked;

            //messge to reciver to update information
            Payload payload = await controller.SendInstructionWithResponse(Instruction.Settings
                .SetDoorParameter((byte)door.DoorNumber, (short)door.OpenTime, (byte)door.OutTime, (bool)door.AlarmIfOpen, (bool)door.DoubleDirection,
                    (bool)door.AlarmOutputDoor, (bool)door.AlarmOutputIfDoorOpenTooLong, (bool)door.AlarmOutputInvalidCard, (bool)door.AlarmOutputInvalidTime,
                    (short)door.AlarmTime));

            // The instruction above narrows the door number and out time to a byte and the open
            // and alarm times to a short. Its reply is awaited before the database save, which
            // runs regardless of what the controller answered.
            if (AccessControlManager.UpdateDoor(door) != null)
            {
                // The controller upload counts as successful only when a response exists and its
                // first data byte is 0x06.
                if (payload.Response != null && payload.Response.Data[0] == 0x06)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    new SoltedexMessageBoxV2("Soltedex Access Control - Door", "Error Updating Controller", "Could not connect to controller to update settings.", MessageBoxOption.Close).ShowDialog();

                    // The door is already saved in the database at this point. Yes closes with
                    // success; No keeps the window open with the buttons re-enabled.
                    if (new SoltedexMessageBoxV2("Soltedex Access Control - Door", "Continue?", "Would you like to bypass uploading these settings to the selected door and controller?", MessageBoxOption.YesNo).ShowDialog() == true)
                    {
                        DialogResult = true;
                        Close();
                    }
                }
            }
            else
            {
                new SoltedexMessageBoxV2("Soltedex Access Control - Controller", "Error Updating Controller", "Could not update controller settings.", MessageBoxOption.Close).ShowDialog();
                // A failed database save closes the dialog with a false result, even though the
                // controller may already hold the new settings.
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
            // Activating the door enables all three groups of settings; unchecking it disables
            // them again.
            gb.IsEnabled = true;
            gb2.IsEnabled = true;
            gb3.IsEnabled = true;
        }

        private void cbActiveDoor_Unchecked(object sender, RoutedEventArgs e)
        {
            gb.IsEnabled = false;
            gb2.IsEnabled = false;
            gb3.IsEnabled = false;
        }
    }
}
