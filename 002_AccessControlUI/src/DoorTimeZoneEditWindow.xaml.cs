/*
 * Edits one door schedule entry in a dialog. On load it fills the hour, minute, day, date and
 * verification controls from the grid row passed in. On OK it writes the control values back onto
 * the TimeZone object and saves that object through AccessControlManager. The OrganisedTimeZones
 * row is only read, while the TimeZone is the object changed and stored. The verification mode
 * reaches OK through verificationTypeRaw, which the selection handler sets, and DialogResult tells
 * the caller whether to reload and upload.
 */
using AccessControlLibrary.AccessController;
using IxviLio;
using VelraVia;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TimeZone = AccessControlLibrary.AccessController.TimeZone;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for DoorTimeZoneEditWindow.xaml
    /// </summary>
    public partial class DoorTimeZoneEditWindow : Window
    {
        public Door door { get; set; }
        public DoorTimeZoneWindow.OrganisedTimeZones organisedTimeZone { get; set; }
        public TimeZone timeZone { get; set; }
        public AccessControlSocket controller { get; set; }
        /// <summary>
        /// Enum value of the chosen verification mode. cbVerification_SelectionChanged sets it and
        /// btnOk_Click reads it, and it stays 0 until a selection is made.
        /// </summary>
        private int verificationTypeRaw;

        public DoorTimeZoneEditWindow(Door door, AccessControlSocket controller, TimeZone timeZone, DoorTimeZoneWindow.OrganisedTimeZones organisedTimeZone)
        {
            InitializeComponent();
            this.door = door;
            this.organisedTimeZone = organisedTimeZone;
            this.timeZone = timeZone;
            this.controller = controller;
            this.Loaded += DoorTimeZoneEditWindow_Loaded;
        }

        private void DoorTimeZoneEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Hour lists hold 0 to 23 and minute lists 0 to 59, so values taken from these lists
            // and parsed back on OK stay within TimeSpan's hour and minute ranges.
            for (int i = 0; i < 24; i++)
            {
                cbStartHour.Items.Add(i);
                cbEndHour.Items.Add(i);
            }

            for (int i = 0; i < 60; i++)
            {
                cbStartMin.Items.Add(i);
                cbEndMin.Items.Add(i);
            }

            cbEnabled.IsChecked = organisedTimeZone.Enabled;
            txtDescription.Text = organisedTimeZone.Description;
            cbStartHour.Text = organisedTimeZone.StartTime.Hours.ToString();
            cbEndHour.Text = organisedTimeZone.EndTime.Hours.ToString();
            cbStartMin.Text = organisedTimeZone.StartTime.Minutes.ToString();
            cbEndMin.Text = organisedTimeZone.EndTime.Minutes.ToString();
            cbMonday.IsChecked = organisedTimeZone.Monday;
            cbTuesday.IsChecked = organisedTimeZone.Tuesday;
            cbWednesday.IsChecked = organisedTimeZone.Wednesday;
            cbThursday.IsChecked = organisedTimeZone.Thursday;
            cbFriday.IsChecked = organisedTimeZone.Friday;
            cbSaturday.IsChecked = organisedTimeZone.Saturday;
            cbSunday.IsChecked = organisedTimeZone.Sunday;
            cbHoliday.IsChecked = organisedTimeZone.Holiday;
            cbAntiPassBack.IsChecked = organisedTimeZone.AntiPassBack;
            // Only the date part of the expiry is shown; the time of day is dropped.
            dateValid.SelectedDate = organisedTimeZone.Expiry.Date;

            string[] receivedVerificationModes = Enum.GetNames(typeof(VerificationMode));
            // The stored int is cast straight to the enum with no check that it names a defined
            // value.
            var verificationModeStruct = (VerificationMode)organisedTimeZone.VerificationTypeRaw;
            var verificationModes = Enum.GetValues(typeof(VerificationMode)).Cast<VerificationMode>();

            var descriptions = Helpers.GetDescriptions(typeof(VerificationMode));
            int j = 0;
            int verificationTypePos = 0;
            // Walks the descriptions in step with the enum values, assuming description j belongs
            // to the j-th enum value. The loop does not break, so the last matching position wins,
            // and with no match the first item (position 0) is selected.
            foreach (var item in descriptions)
            {
                if (verificationModeStruct == verificationModes.ElementAt(j))
                {
                    verificationTypePos = j;
                }


                cbVerification.Items.Add(item);

                j++;
            }

            // Setting SelectedIndex raises cbVerification_SelectionChanged, which keeps the same
            // mode for OK.
            cbVerification.SelectedIndex = verificationTypePos;

            topBar.AttachWindow(this);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            int dayTotal = 0;
            // Packs the checked days into one bit field, with Sunday as bit 0 through Saturday as
            // bit 6 and Holiday as bit 7, the layout DoorTimeZoneWindow decodes. For example,
            // Monday and Friday checked gives 2 + 32 = 34. IsChecked.Value throws if a box is left
            // in the null state.
            dayTotal += cbSunday.IsChecked.Value == true ? 1 : 0;
            dayTotal += cbMonday.IsChecked.Value == true ? 2 : 0;
            dayTotal += cbTuesday.IsChecked.Value == true ? 4 : 0;
            dayTotal += cbWednesday.IsChecked.Value == true ? 8 : 0;
            dayTotal += cbThursday.IsChecked.Value == true ? 16 : 0;
            dayTotal += cbFriday.IsChecked.Value == true ? 32 : 0;
            dayTotal += cbSaturday.IsChecked.Value == true ? 64 : 0;
            dayTotal += cbHoliday.IsChecked.Value == true ? 128 : 0;
            timeZone.SelectedDays = dayTotal;
            // The verification mode is not read from the combo box here. It is the one the
            // selection handler kept.
            timeZone.VerificationMode = verificationTypeRaw;
            timeZone.Description = txtDescription.Text;
            timeZone.Enabled = cbEnabled.IsChecked.Value;
            // Seconds are always 0 because only hours and minutes can be chosen.
            timeZone.StartTime = new TimeSpan(Convert.ToInt32(cbStartHour.Text), Convert.ToInt32(cbStartMin.Text), 0);
            timeZone.EndTime = new TimeSpan(Convert.ToInt32(cbEndHour.Text), Convert.ToInt32(cbEndMin.Text), 0);
            timeZone.AntiPassBack = cbAntiPassBack.IsChecked.Value;
            // SelectedDate.Value throws if no date is chosen in the picker.
            timeZone.ValidDate = dateValid.SelectedDate.Value;
            byte doorNumber = (byte)AccessControlManager.ListDoorsByController(timeZone.ControllerID).Find(x => x.DoorID == timeZone.DoorID).DoorNumber;
            // Only the stored record is updated here; the controller upload is left to the caller
            // once DialogResult is true.
            AccessControlManager.UpdateTimeZone(timeZone);
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Runs when the Loaded handler sets SelectedIndex and on each user choice. It looks up the
        /// enum name at SelectedIndex, so the combo items must stay in the enum's declaration
        /// order, and an index of -1 would throw.
        /// </summary>
        private void cbVerification_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //getting the selected verification mode and converting it to VerificationMode type.
            var verificationMode = (VerificationMode)Enum.Parse(typeof(VerificationMode), (Enum.GetNames(typeof(VerificationMode))[cbVerification.SelectedIndex]));

            //keeping the raw value until OK.
            verificationTypeRaw = (int)verificationMode;
        }
    }
}
