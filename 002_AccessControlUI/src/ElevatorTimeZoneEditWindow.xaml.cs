/*
 * Edits one stored elevator time zone in a modal dialog. The Loaded handler fills the hour,
 * minute, group and verification combo boxes and copies the grid row into the controls. The
 * selection handler keeps the enum value that matches the chosen verification text. OK then packs
 * the controls back into the stored record and saves it through LiftControlDatabaseManager. It
 * returns DialogResult true, which the calling window uses to reload and re-upload.
 */
using AccessControlLibrary.LiftController;
using IxviLio;
using VelraVia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TimeZone = AccessControlLibrary.LiftController.TimeZone;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ElevatorTimeZoneEditWindow.xaml
    /// </summary>
    public partial class ElevatorTimeZoneEditWindow : Window
    {
        public ElevatorTimeZoneWindow.OrganisedTimeZones organisedTimeZone { get; set; }
        public TimeZone timeZone { get; set; }
        public AccessControlSocket Controller { get; set; }
        /// <summary>
        /// Raw VerificationMode value for the current combo selection. It is set only by
        /// cbVerification_SelectionChanged and read on OK.
        /// </summary>
        private int verificationTypeRaw;
        /// <summary>
        /// timeZone is the stored record written on OK. organisedTimeZone is the grid row that
        /// fills the controls; the chosen verification mode is kept until OK.
        /// </summary>
        public ElevatorTimeZoneEditWindow(AccessControlSocket controller, TimeZone timeZone, ElevatorTimeZoneWindow.OrganisedTimeZones organisedTimeZone)
        {
            InitializeComponent();

            this.organisedTimeZone = organisedTimeZone;
            this.timeZone = timeZone;
            this.Controller = controller;
            // Combo items are filled on Loaded, not here, so they exist before the row values are
            // written into them.
            this.Loaded += DoorTimeZoneEditWindow_Loaded;
            topBar.AttachWindow(this);
        }

        private void DoorTimeZoneEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Hours 0–23 and minutes 0–59 keep the parsed values inside the range that the
            // TimeSpan built on OK accepts.
            for (int i = 0; i < 24; i++)
            {
                cbStartHour.Items.Add(i);
                cbEndHour.Items.Add(i);
            }

            for (int j = 0; j < 60; j++)
            {
                cbStartMin.Items.Add(j);
                cbEndMin.Items.Add(j);
            }

            // Groups 0–254 fit the byte that UploadTimeZoneParameters casts the group to.
            for (int i = 0; i < 255; i++)
            {
                cbGroup.Items.Add(i);
            }

            cbEnabled.IsChecked = organisedTimeZone.Enabled;
            txtDescription.Text = organisedTimeZone.Description;
            // Only the Hours and Minutes parts are shown, so seconds are lost when OK rebuilds the
            // TimeSpan. For example, 08:30:15 is saved back as 08:30:00.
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
            cbGroup.Text = organisedTimeZone.Group.ToString();
            dateValid.SelectedDate = organisedTimeZone.Expiry.Date;

            var modes = Enum.GetNames(typeof(VerificationMode));
            var verificationType = (VerificationMode)organisedTimeZone.VerificationTypeRaw;
            IEnumerable<VerificationMode> enums = Enum.GetValues(typeof(VerificationMode)).Cast<VerificationMode>();
            IEnumerable<string> descriptions = Helpers.GetDescriptions(typeof(VerificationMode));
            int position = 0;
            int index = 0;
            // The position in the descriptions must line up with the enum value at the same
            // position. If no value matches, index stays 0 and the first mode is selected. For
            // example, a raw value equal to the third enum value gives index 2.
            foreach (var description in descriptions)
            {
                if (verificationType == enums.ElementAt(position))
                {
                    index = position;
                }
                cbVerification.Items.Add(description);
                position++;
            }

            // Setting SelectedIndex raises SelectionChanged, which keeps the matching enum value
            // for OK.
            cbVerification.SelectedIndex = index;
        }

        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            int selectedDays = 0;
            // Each ticked day adds its SelectedDay flag, for example Monday + Friday when only
            // those two are ticked. LoadTimeZones unpacks the result with bitwise AND.
            // IsChecked.Value throws if a box is in the null (indeterminate) state.
            selectedDays += cbSunday.IsChecked.Value ? TimeZone.SelectedDay.Sunday : 0;
            selectedDays += cbMonday.IsChecked.Value ? TimeZone.SelectedDay.Monday : 0;
            selectedDays += cbTuesday.IsChecked.Value ? TimeZone.SelectedDay.Tuesday : 0;
            selectedDays += cbWednesday.IsChecked.Value ? TimeZone.SelectedDay.Wednesday : 0;
            selectedDays += cbThursday.IsChecked.Value ? TimeZone.SelectedDay.Thursday : 0;
            selectedDays += cbFriday.IsChecked.Value ? TimeZone.SelectedDay.Friday : 0;
            selectedDays += cbSaturday.IsChecked.Value ? TimeZone.SelectedDay.Saturday : 0;
            selectedDays += cbHoliday.IsChecked.Value ? TimeZone.SelectedDay.Holiday : 0;

            timeZone.SelectedDays = selectedDays;
            // The verification mode is the one the selection handler kept.
            timeZone.VerificationMode = verificationTypeRaw;
            timeZone.Description = txtDescription.Text;
            timeZone.Enabled = cbEnabled.IsChecked.Value;
            // Convert.ToInt32 throws a FormatException if a combo's text is not a number.
            timeZone.StartTime = new TimeSpan(Convert.ToInt32(cbStartHour.Text), Convert.ToInt32(cbStartMin.Text), 0);
            timeZone.EndTime = new TimeSpan(Convert.ToInt32(cbEndHour.Text), Convert.ToInt32(cbEndMin.Text), 0);
            timeZone.Group = Convert.ToInt32(cbGroup.Text);
            // A cleared date keeps the stored expiry.
            timeZone.ValidDate = dateValid.SelectedDate ?? timeZone.ValidDate;

            // The record is written to the database only. Sending it to the controller is left to
            // the caller after DialogResult true.
            await LiftControlDatabaseManager.UpdateTimeZone(timeZone);
            DialogResult = true;
            Close();
        }

        private void cbVerification_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Maps the list index to the enum name at the same index. This relies on the
            // descriptions being added in the same order and count as Enum.GetNames.
            VerificationMode verificationMode = (VerificationMode)Enum.Parse(typeof(VerificationMode), Enum.GetNames(typeof(VerificationMode))[cbVerification.SelectedIndex]);
            verificationTypeRaw = (int)verificationMode;
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window also closes it, so a false result makes the
            // caller skip its reload and upload.
            DialogResult = false;
            Close();
        }
    }
}
