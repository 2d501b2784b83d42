/*
 * Shows every schedule entry of one door in a grid and sends them to the door's controller after
 * an edit. LoadTimeZones reads the entries into zones and builds a parallel list of
 * OrganisedTimeZones rows for the grid, decoding the day bit field and the verification
 * description. Double-clicking a row opens DoorTimeZoneEditWindow with the matching TimeZone and
 * row. When that dialog returns true, the list is reloaded and UploadTimeZoneParameters replaces
 * the controller's schedules for the door.
 */
using AccessControlLibrary.AccessController;
using IxviLio;
using VelraVia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TimeZone = AccessControlLibrary.AccessController.TimeZone;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for DoorTimeZoneWindow.xaml
    /// </summary>
    public partial class DoorTimeZoneWindow : Window
    {
        /// <summary>
        /// Holds the most recently constructed window; each new window overwrites it.
        /// </summary>
        public static DoorTimeZoneWindow Current;
        private DataGridRow selectedRow;
        private List<OrganisedTimeZones> TimeZones { get; set; }

        /// <summary>
        /// Entries as stored, in the same order as the grid rows. Each LoadTimeZones call replaces
        /// the list, and the upload reads it.
        /// </summary>
        public List<TimeZone> zones;

        public Door door { get; set; }
        public AccessControlSocket controller { get; set; }

        public DoorTimeZoneWindow(AccessControlSocket controller, Door door)
        {
            Current = this;
            InitializeComponent();
            this.door = door;
            this.controller = controller;
            Title = "Door Access Schedule" + " (" + door.Description + ")";
            this.Loaded += DoorTimeZoneWindow_Loaded;
            topBar.AttachWindow(this);
        }

        private void DoorTimeZoneWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadTimeZones();
        }
        private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            selectedRow = (sender as DataGridRow);
            var current = (selectedRow.Item) as OrganisedTimeZones;

            // The grid's SelectedIndex can index zones because TimeZones is built from zones in
            // the same order. The reload runs before the upload, so the upload sends the values
            // just saved.
            var result = new DoorTimeZoneEditWindow(door, controller, zones[dgTimeZones.SelectedIndex], current).ShowDialog();
            if (result == true)
            {
                LoadTimeZones();
                UploadTimeZoneParameters((byte)door.DoorNumber);
            }
        }


        private void DataGridRow_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            selectedRow = (sender as DataGridRow);
            var current = selectedRow.Item;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void LoadTimeZones()
        {
            zones = AccessControlManager.ListTimeZonesByDoor(door.DoorID);

            TimeZones = new List<OrganisedTimeZones>();


            var verificationModes = Enum.GetValues(typeof(VerificationMode)).Cast<VerificationMode>();


            var descriptions = Helpers.GetDescriptions(typeof(VerificationMode));
            // For each entry, finds where its verification mode sits among the enum values and
            // uses the description at that position. The search stops at the first match and falls
            // back to position 0 when none matches.
            for (int i = 0; i < zones.Count; i++)
            {
                int j = 0;
                int verificationTypePos = 0;
                var verificationModeStruct = (VerificationMode)zones[i].VerificationMode;
                foreach (var item in descriptions)
                {
                    if (verificationModeStruct == verificationModes.ElementAt(j))
                    {
                        verificationTypePos = j;
                        break;
                    }


                    j++;
                }

                // Unpacks SelectedDays with the layout the edit window writes: 0x1 Sunday through
                // 0x40 Saturday, and 0x80 Holiday. For example, 34 (0x22) sets Monday and Friday.
                TimeZones.Add(new OrganisedTimeZones
                {
                    TimeZoneIndex = zones[i].TimeZoneIndex,
                    Description = zones[i].Description,
                    Enabled = zones[i].Enabled,
                    StartTime = zones[i].StartTime,
                    EndTime = zones[i].EndTime,
                    Sunday = (zones[i].SelectedDays & 0x1) == 0x1,
                    Monday = (zones[i].SelectedDays & 0x2) == 0x2,
                    Tuesday = (zones[i].SelectedDays & 0x4) == 0x4,
                    Wednesday = (zones[i].SelectedDays & 0x8) == 0x8,
                    Thursday = (zones[i].SelectedDays & 0x10) == 0x10,
                    Friday = (zones[i].SelectedDays & 0x20) == 0x20,
                    Saturday = (zones[i].SelectedDays & 0x40) == 0x40,
                    Holiday = (zones[i].SelectedDays & 0x80) == 0x80,
                    Expiry = zones[i].ValidDate.Date,
                    VerificationTypeRaw = zones[i].VerificationMode,
                    VerificationType = descriptions.ElementAt(verificationTypePos),
                    AntiPassBack = zones[i].AntiPassBack
                });
            }

            // A new list is assigned each time, so the grid rebinds to fresh rows.
            dgTimeZones.DataContext = TimeZones;
        }

        /// <summary>
        /// Clears every schedule the controller holds for this door, then adds back each enabled
        /// entry, so disabled entries end up absent on the controller. Each instruction waits for
        /// the controller's response before the next is sent. The argument is the door number, not
        /// the DoorID.
        /// </summary>
        public async void UploadTimeZoneParameters(byte door)
        {
            await controller.SendInstructionWithResponse(Instruction.ScheduleControl.DeleteAccessScheduleByDoor(door));
            for (int i = 0; i < zones.Count; i++)
            {
                if (zones[i].Enabled)
                {
                    // Day flags go in as Monday through Saturday, then Sunday, then Holiday, which
                    // differs from the bit order. A 100 ms pause follows each add.
                    await controller.SendInstructionWithResponse(Instruction.ScheduleControl.AddAccessScheduleByDoor(door, (byte)zones[i].TimeZoneIndex, zones[i].StartTime, zones[i].EndTime, (zones[i].SelectedDays & 0x2) == 0x2, (zones[i].SelectedDays & 0x4) == 0x4, (zones[i].SelectedDays & 0x8) == 0x8, (zones[i].SelectedDays & 0x10) == 0x10, (zones[i].SelectedDays & 0x20) == 0x20, (zones[i].SelectedDays & 0x40) == 0x40, (zones[i].SelectedDays & 0x1) == 0x1, (zones[i].SelectedDays & 0x80) == 0x80, (VerificationMode)zones[i].VerificationMode, zones[i].AntiPassBack, zones[i].ValidDate.Date));
                    await Task.Delay(100);
                }
            }
        }

        /// <summary>
        /// Grid and edit-window form of a TimeZone, with the day mask split into separate flags and
        /// the verification mode kept both as its description and as its raw value.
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
            public bool AntiPassBack { get; set; }
            public string VerificationType { get; set; }
            public int VerificationTypeRaw { get; set; }
            public DateTime Expiry { get; set; }
        }
    }
}
