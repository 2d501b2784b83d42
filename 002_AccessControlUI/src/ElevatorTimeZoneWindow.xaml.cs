/*
 * Lists the elevator time zones of one controller in a grid and opens them for editing.
 * LoadTimeZones reads the stored TimeZone records into zones. It then builds one
 * OrganisedTimeZones row per record, in the same order, and binds those rows to the grid. A
 * double-click edits the record at the grid's selected index. After a confirmed edit the window
 * reloads from the database and then rewrites the controller's schedule with
 * UploadTimeZoneParameters.
 */
using AccessControlLibrary.LiftController;
using IxviLio;
using VelraVia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TimeZone = AccessControlLibrary.LiftController.TimeZone;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ElevatorTimeZoneWindow.xaml
    /// </summary>
    public partial class ElevatorTimeZoneWindow : Window
    {
        /// <summary>
        /// Holds the most recently constructed instance. It is set in the constructor and is never
        /// cleared here.
        /// </summary>
        public static ElevatorTimeZoneWindow Current;

        /// <summary>
        /// Flattened grid row for one TimeZone. The day bitmask is split into booleans. The
        /// verification mode is kept both as display text and as the raw value that the edit window
        /// selects from.
        /// </summary>
        public class OrganisedTimeZones
        {
            public int TimeZoneIndex { get; set; }

            public bool Enabled { get; set; }
            public string Description { get; set; }
            public TimeSpan StartTime { get; set; }
            public TimeSpan EndTime { get; set; }
            public bool Monday { get; set; }
            public bool Tuesday { get; set; }
            public bool Wednesday { get; set; }
            public bool Thursday { get; set; }
            public bool Friday { get; set; }
            public bool Saturday { get; set; }
            public bool Sunday { get; set; }
            public bool Holiday { get; set; }
            public int Group { get; set; }
            public string VerificationType { get; set; }
            public int VerificationTypeRaw { get; set; }
            public DateTime Expiry { get; set; }
        }

        /// <summary>
        /// The row that was last double-clicked or right-clicked.
        /// </summary>
        private DataGridRow selectedRow;
        private List<OrganisedTimeZones> TimeZones { get; set; }
        /// <summary>
        /// Stored records in database order. Index i here must be the same record as grid row i,
        /// because the double-click handler indexes zones with the grid's SelectedIndex.
        /// </summary>
        public List<TimeZone> zones;
        public AccessControlSocket Controller { get; set; }

        public ElevatorTimeZoneWindow(AccessControlSocket controller)
        {
            Current = this;
            InitializeComponent();
            Controller = controller;
            Title = "Elevator Access Schedule";
            
            this.Loaded += LiftTimeZoneWindow_Loaded;
            topBar.AttachWindow(this);
        }

        private async void LiftTimeZoneWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadTimeZones();
        }

        private void EditController_MenuItem_Click(object sender, RoutedEventArgs e)
        {

        }

        private async void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            selectedRow = sender as DataGridRow;
            OrganisedTimeZones organisedTimeZone = selectedRow.Item as OrganisedTimeZones;

            // Uses the selected index to find the record in zones. This depends on the grid rows
            // keeping the order in which LoadTimeZones built them.
            var timeZoneEdit = new ElevatorTimeZoneEditWindow(Controller, zones[dgTimeZones.SelectedIndex], organisedTimeZone);
            bool? result = timeZoneEdit.ShowDialog();
            if (result == true)
            {
                // Reload runs before upload so that zones holds the saved values that
                // UploadTimeZoneParameters sends.
                await LoadTimeZones();
                await UploadTimeZoneParameters();
            }
        }

        private void DataGridRow_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Only records the row under the pointer.
            selectedRow = sender as DataGridRow;
            OrganisedTimeZones organisedTimeZone = selectedRow.Item as OrganisedTimeZones;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public async System.Threading.Tasks.Task LoadTimeZones()
        {
            // Replaces zones on every call. Rows built from an earlier call no longer match it by
            // reference.
            zones = await LiftControlDatabaseManager.GetTimezonesAsync(Controller.ControllerID);

            TimeZones = new List<OrganisedTimeZones>();
            IEnumerable<VerificationMode> enums = Enum.GetValues(typeof(VerificationMode)).Cast<VerificationMode>();
            IEnumerable<string> descriptions = Helpers.GetDescriptions(typeof(VerificationMode));

            for (int i = 0; i < zones.Count; i++)
            {
                int j = 0;
                int index = 0;
                VerificationMode verificationType = (VerificationMode)zones[i].VerificationMode;
                // Finds the position of the record's mode among the enum values. It stops at the
                // first match. If no value matches, index 0 selects the first description.
                foreach (var description in descriptions)
                {
                    if (verificationType == enums.ElementAt(j))
                    {
                        index = j;
                        break;
                    }
                    j++;
                }

                // Each day flag is tested with AND against its own bit. For example, a mask
                // holding only the Monday and Friday flags sets just those two booleans.
                TimeZones.Add(new OrganisedTimeZones
                {
                    TimeZoneIndex = zones[i].TimeZoneIndex,
                    Description = zones[i].Description,
                    Enabled = zones[i].Enabled,
                    StartTime = zones[i].StartTime,
                    EndTime = zones[i].EndTime,
                    Sunday = (zones[i].SelectedDays & TimeZone.SelectedDay.Sunday) == TimeZone.SelectedDay.Sunday,
                    Monday = (zones[i].SelectedDays & TimeZone.SelectedDay.Monday) == TimeZone.SelectedDay.Monday,
                    Tuesday = (zones[i].SelectedDays & TimeZone.SelectedDay.Tuesday) == TimeZone.SelectedDay.Tuesday,
                    Wednesday = (zones[i].SelectedDays & TimeZone.SelectedDay.Wednesday) == TimeZone.SelectedDay.Wednesday,
                    Thursday = (zones[i].SelectedDays & TimeZone.SelectedDay.Thursday) == TimeZone.SelectedDay.Thursday,
                    Friday = (zones[i].SelectedDays & TimeZone.SelectedDay.Friday) == TimeZone.SelectedDay.Friday,
                    Saturday = (zones[i].SelectedDays & TimeZone.SelectedDay.Saturday) == TimeZone.SelectedDay.Saturday,
                    Holiday = (zones[i].SelectedDays & TimeZone.SelectedDay.Holiday) == TimeZone.SelectedDay.Holiday,
                    Expiry = zones[i].ValidDate.Date,
                    VerificationTypeRaw = zones[i].VerificationMode,
                    VerificationType = descriptions.ElementAt(index),
                    Group = zones[i].Group
                });
            }

            // Binding a new list replaces every row, so the grid shows the reloaded order.
            dgTimeZones.DataContext = TimeZones;
        }

        /// <summary>
        /// Rewrites the controller schedule from zones. It first sends one delete instruction and
        /// then one add instruction for each enabled zone. Disabled zones are not sent, so they are
        /// absent on the controller after the delete. Each send waits for its response before the
        /// next one.
        /// </summary>
        public async System.Threading.Tasks.Task UploadTimeZoneParameters()
        {
            await Controller.SendInstructionWithResponse(Instruction.ScheduleControl.DeleteAccessScheduleByDoor(1));
            for (int i = 0; i < zones.Count; i++)
            {
                if (zones[i].Enabled == true)
                {
                    // Index and group are narrowed to byte. Groups come from the edit window's
                    // 0–254 list, and the expiry is sent without its time part.
                    await Controller.SendInstructionWithResponse(Instruction.ScheduleControl.AddElevatorAccessSchedule((byte)zones[i].TimeZoneIndex, zones[i].StartTime, zones[i].EndTime,
                        (zones[i].SelectedDays & TimeZone.SelectedDay.Monday) == TimeZone.SelectedDay.Monday,
                        (zones[i].SelectedDays & TimeZone.SelectedDay.Tuesday) == TimeZone.SelectedDay.Tuesday,
                        (zones[i].SelectedDays & TimeZone.SelectedDay.Wednesday) == TimeZone.SelectedDay.Wednesday,
                        (zones[i].SelectedDays & TimeZone.SelectedDay.Thursday) == TimeZone.SelectedDay.Thursday,
                        (zones[i].SelectedDays & TimeZone.SelectedDay.Friday) == TimeZone.SelectedDay.Friday,
                        (zones[i].SelectedDays & TimeZone.SelectedDay.Saturday) == TimeZone.SelectedDay.Saturday,
                        (zones[i].SelectedDays & TimeZone.SelectedDay.Sunday) == TimeZone.SelectedDay.Sunday,
                        (zones[i].SelectedDays & TimeZone.SelectedDay.Holiday) == TimeZone.SelectedDay.Holiday,
                        (VerificationMode)zones[i].VerificationMode,
                        zones[i].ValidDate.Date, (byte)zones[i].Group));
                    // Pauses 100 ms after each add before the next instruction is sent.
                    await System.Threading.Tasks.Task.Delay(100);
                }
            }
        }
    }
}
