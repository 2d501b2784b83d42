/*
 * Shows one door as a tile and drives it. The constructor keeps the Door and its controller's
 * AccessControlSocket. SetDoorStatus and SetDoorAlarm update the tile and may be called off the UI
 * thread. Each of the five door commands builds an Instruction.Control payload for the door number
 * and returns the controller's reply. Parameter and schedule dialogs open only for logins of
 * Installer or above, and a saved parameter dialog raises OnDoorParametersUpdated.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AccessControlLibrary.AccessController;
using IxviLio;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for DoorUserControl.xaml: the tile of one door on the Doors page. It
    /// shows the door's state and alarm, sends the door commands through its controller's socket
    /// and opens the door's parameters and access schedules. FloorUserControl is its elevator
    /// counterpart.
    /// </summary>
    public partial class DoorUserControl : UserControl
    {
        /// <summary>
        /// None is the only value that leaves the tile with no border colour and no tooltip.
        /// </summary>
        public enum DoorAlarm
        {
            None,
            Fire,
            Alert,
            OpenTooLong,
            Unauthorised
        }

        public enum DoorState
        {
            Closed,
            Opened,
            Locked,
            LockedOpened,
            Unlocked,
            UnlockedOpened,
            TimezoneError
        }

        /// <summary>Raised after the door's parameters were changed and saved.</summary>
        public event EventHandler OnDoorParametersUpdated;

        public Door Door { get; private set; }
        public AccessControlSocket Controller { get; private set; }
        public DoorAlarm Alarm { get; private set; }
        public DoorState State { get; private set; }

        public DoorUserControl(Door door, AccessControlSocket controller)
        {
            InitializeComponent();
            Door = door;
            Controller = controller;
            lblDoorDescription.Text = door.Description;
            // A new tile shows Closed until a status is set.
            SetDoorStatus(DoorState.Closed);
        }

        /// <summary>Shows the alarm as the tile's border colour. Safe to call from any thread.</summary>
        public void SetDoorAlarm(DoorAlarm alarm)
        {
            Alarm = alarm;
            // Dispatcher.Invoke runs the change on the UI thread and blocks the caller until it is
            // done; on the UI thread it runs at once.
            Dispatcher.Invoke(() =>
            {
                switch (alarm)
                {
                    case DoorAlarm.Fire: bdAlarm.BorderBrush = Brushes.Red; break;
                    case DoorAlarm.Alert: bdAlarm.BorderBrush = Brushes.Orange; break;
                    case DoorAlarm.OpenTooLong: bdAlarm.BorderBrush = Brushes.Gold; break;
                    case DoorAlarm.Unauthorised: bdAlarm.BorderBrush = Brushes.DarkViolet; break;
                    default: bdAlarm.BorderBrush = Brushes.Transparent; break;
                }
                // The tooltip uses the enum name, e.g. "Alarm: OpenTooLong".
                bdAlarm.ToolTip = alarm == DoorAlarm.None ? null : "Alarm: " + alarm;
            });
        }

        /// <summary>Shows the state under the door's name. Safe to call from any thread.</summary>
        public void SetDoorStatus(DoorState state)
        {
            State = state;
            Dispatcher.Invoke(() =>
            {
                switch (state)
                {
                    case DoorState.Opened: lblState.Text = "Open"; break;
                    case DoorState.Locked: lblState.Text = "Locked"; break;
                    case DoorState.LockedOpened: lblState.Text = "Locked, Open"; break;
                    case DoorState.Unlocked: lblState.Text = "Unlocked"; break;
                    case DoorState.UnlockedOpened: lblState.Text = "Unlocked, Open"; break;
                    case DoorState.TimezoneError: lblState.Text = "Schedule Error"; break;
                    default: lblState.Text = "Closed"; break;
                }
                // Any of the three open states dims the picture to 0.6; every other state,
                // TimezoneError included, shows it at full opacity.
                imgDoor.Opacity = state == DoorState.Opened || state == DoorState.LockedOpened || state == DoorState.UnlockedOpened ? 0.6 : 1;
            });
        }

        /// <summary>
        /// Every command returns the task of SendInstructionWithResponse unchanged, so callers
        /// receive the controller's reply payload.
        /// </summary>
        private Task<Payload> Send(Payload command)
        {
            return Controller.SendInstructionWithResponse(command);
        }

        /// <summary>
        /// The door number is narrowed to a byte, which keeps only its low eight bits; for example,
        /// 257 becomes 1.
        /// </summary>
        public Task<Payload> OpenDoor() => Send(Instruction.Control.Open((byte)Door.DoorNumber));

        public Task<Payload> CloseDoor() => Send(Instruction.Control.Close((byte)Door.DoorNumber));

        public Task<Payload> LeaveDoorOpen() => Send(Instruction.Control.HoldOpen((byte)Door.DoorNumber));

        public Task<Payload> LockDoor() => Send(Instruction.Control.Lock((byte)Door.DoorNumber));

        public Task<Payload> UnlockDoor() => Send(Instruction.Control.Unlock((byte)Door.DoorNumber));

        /// <summary>
        /// The click handlers await the command only to send it; the reply payload is dropped.
        /// </summary>
        private async void OpenDoor_Click(object sender, RoutedEventArgs e) => await OpenDoor();

        private async void CloseDoor_Click(object sender, RoutedEventArgs e) => await CloseDoor();

        private async void LeaveDoorOpen_Click(object sender, RoutedEventArgs e) => await LeaveDoorOpen();

        private async void LockDoor_Click(object sender, RoutedEventArgs e) => await LockDoor();

        private async void UnlockDoor_Click(object sender, RoutedEventArgs e) => await UnlockDoor();

        /// <summary>
        /// Clearing an alarm changes only the tile; nothing is sent to the controller.
        /// </summary>
        private void ClearAlarm_Click(object sender, RoutedEventArgs e) => SetDoorAlarm(DoorAlarm.None);

        /// <summary>Parameters and access schedules are for an Installer or above.</summary>
        private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Enablement is recomputed each time the menu opens, so a change of login applies at
            // once; this relies on higher AuthUser roles comparing greater.
            menuParameters.IsEnabled = menuTimeZones.IsEnabled = AccessControlStoredVariables.UserLogin >= AuthUser.Installer;
        }

        private void Parameters_Click(object sender, RoutedEventArgs e)
        {
            // The event fires only when the dialog returns true; a cancelled dialog raises
            // nothing.
            if (new DoorParameters(Door, Controller).ShowDialog() == true)
                OnDoorParametersUpdated?.Invoke(this, new EventArgs());
        }

        private void TimeZones_Click(object sender, RoutedEventArgs e)
        {
            // The schedule dialog's result is ignored, so schedule changes raise no event.
            new DoorTimeZoneWindow(Controller, Door).ShowDialog();
        }

        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The Installer check is repeated here because the menu's enablement does not guard a
            // double-click.
            if (AccessControlStoredVariables.UserLogin >= AuthUser.Installer)
                Parameters_Click(sender, e);
        }
    }
}
