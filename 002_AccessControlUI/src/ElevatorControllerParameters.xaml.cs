/*
 * Dialog that edits one lift controller's parameters, sends them to the device over the given
 * socket and saves them to the database. The constructor fills the combo boxes with fixed ranges
 * and copies the controller's current values into the fields. It also expands the controller's
 * Direction bytes into 64 per-floor check boxes, whose states are mirrored into
 * _elevatorDirection. On OK each numeric field is validated, the values are written onto the
 * controller, an instruction is sent and the database update runs. DialogResult is true when both
 * succeed, or when the user chooses to bypass a failed device upload.
 */
using AccessControlLibrary.LiftController;
using IxviLio;
using static IxviLio.Instruction;
using VelraVia;
using VelraVia.MessageBox;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ElevatorControllerParameters.xaml
    /// </summary>
    public partial class ElevatorControllerParameters : Window
    {
        /// <summary>
        /// Check boxes and flags share an index: element i stands for floor i+1.
        /// </summary>
        private CheckBox[] elevatorDirection = new CheckBox[64];
        /// <summary>
        /// Kept in step by ElevatorDirection_CheckedState, so OK reads these flags without touching
        /// the controls.
        /// </summary>
        private bool[] _elevatorDirection = new bool[64];
        private LiftController controller;
        private AccessControlSocket networkController;

        public ElevatorControllerParameters(LiftController controller, AccessControlSocket network)
        {
            InitializeComponent();

            this.controller = controller;
            this.networkController = network;

            // Group choices run from 1 to 254.
            for (int i = 1; i < 255; i++)
            {
                cbGroup.Items.Add(i);
            }

            // All three timing fields offer 1 to 239.
            for (int i = 1; i < 240; i++)
            {
                cbOpenTime.Items.Add(i);
                cbFirstFloorDelay.Items.Add(i);
                cbAlarmTime.Items.Add(i);
            }

            cbGroup.Text = controller.Group.ToString();
            cbOpenTime.Text = controller.OpenTime.ToString();
            cbFirstFloorDelay.Text = controller.FirstFloorDelay.ToString();
            cbAlarmTime.Text = controller.AlarmTime.ToString();
            chkDirect.IsChecked = controller.Direct;
            chkInvalidCard.IsChecked = controller.AlarmOut_InvalidCard;
            chkInvalidTime.IsChecked = controller.AlarmOut_InvalidTime;
            txtDuressPassword.Text = controller.Duress.ToString();

            System.Collections.BitArray bitArrayDirn = null;

            // A BitArray built from bytes puts bit 0 of byte 0 first. Setting Length to 64 pads
            // short arrays with false and cuts longer ones; for example, 4 bytes give 32 bits from
            // the data followed by 32 false bits.
            if (controller.Direction != null)
            {
                bitArrayDirn = new System.Collections.BitArray(controller.Direction);
                bitArrayDirn.Length = 64;
            }

            for (int i = 0; i < elevatorDirection.Length; i++)
            {
                elevatorDirection[i] = new CheckBox()
                {
                    Tag = i,
                    Content = string.Format("Floor {0}", i + 1),
                    Margin = new Thickness(5),
                    Width = 60,
                    IsChecked = bitArrayDirn == null ? false : bitArrayDirn[i],
                    Name = string.Format("chkElevatorDirection{0}", i)
                };

                // A null Direction leaves every floor unchecked.
                _elevatorDirection[i] = bitArrayDirn == null ? false : bitArrayDirn[i];

                // Both events go to one handler, which copies the new state into
                // _elevatorDirection.
                elevatorDirection[i].Checked += ElevatorDirection_CheckedState;
                elevatorDirection[i].Unchecked += ElevatorDirection_CheckedState;

                wpFloorDirection.Children.Add(elevatorDirection[i]);
            }


            if (network.Version != null)
                lblVersion.Content = $"v{network.Version.ToString()}";

            // The Tag is shown only when it holds a boxed int.
            if (network.Tag != null && network.Tag is int)
            {
                lblMaxUpload.Content = (int)network.Tag;
            }

            topBar.AttachWindow(this);
        }

        private void ElevatorDirection_CheckedState(object sender, RoutedEventArgs e)
        {
            var checkBox = (sender as CheckBox);
            // Tag holds the floor index set in the constructor.
            int index = Convert.ToInt32(checkBox.Tag);

            _elevatorDirection[index] = checkBox.IsChecked.Value;
        }

        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled while the checks and the upload run and are re-enabled
            // before the handler returns.
            btnOk.IsEnabled = btnCancel.IsEnabled = false;

            // All five checks are built into the list before All runs, so each field is checked
            // even after an earlier one fails.
            if (new List<bool>()
            {
                VelraVia.Helpers.IsNumber("Group", cbGroup.Text),
                VelraVia.Helpers.IsNumber("Open Time", cbOpenTime.Text),
                VelraVia.Helpers.IsNumber("First Floor Delay", cbFirstFloorDelay.Text),
                VelraVia.Helpers.IsNumber("Alarm Time", cbAlarmTime.Text),
                VelraVia.Helpers.IsNumber("Duress Password", txtDuressPassword.Text)
            }.All(x => x) == false)
            {
                btnOk.IsEnabled = btnCancel.IsEnabled = true;
                return;
            }

            // Convert.ToInt32 runs only after every field has passed the number check.
            controller.Group = Convert.ToInt32(cbGroup.Text);
            controller.OpenTime = Convert.ToInt32(cbOpenTime.Text);
            controller.FirstFloorDelay = Convert.ToInt32(cbFirstFloorDelay.Text);
            controller.AlarmTime = Convert.ToInt32(cbAlarmTime.Text);
            controller.Direct = chkDirect.IsChecked.Value;
            controller.AlarmOut_InvalidCard = chkInvalidCard.IsChecked.Value;
            controller.AlarmOut_InvalidTime = chkInvalidTime.IsChecked.Value;
            controller.Duress = Convert.ToInt32(txtDuressPassword.Text);

            // The controller stores Direction packed, built from the same flags the instruction
            // sends.
            controller.Direction = IxviLio.Instruction.Helpers.PackBoolsInByteArray(_elevatorDirection);

            // Casting through byte keeps only the low 8 bits; for example, a delay of 300 would be
            // sent as 44. The instruction is sent before the database write, and its response is
            // checked only after that write.
            Payload response = await networkController.SendInstructionWithResponse(Instruction.Settings.SetElevatorControllerParameter(controller.AlarmOut_InvalidCard, controller.AlarmOut_InvalidTime, (short)(byte)controller.FirstFloorDelay, (short)(byte)controller.OpenTime, controller.Duress, (byte)controller.Group, controller.Direct, _elevatorDirection));

            // A non-null result from UpdateLiftControllerAsync counts as saved.
            if (await LiftControlDatabaseManager.UpdateLiftControllerAsync(controller) != null)
            {
                // Device success needs a response whose first data byte is 6.
                if (response.Response != null && response.Response.Data[0] == 6)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    new SoltedexMessageBoxV2("Soltedex Access Control - Elevator Controller", "Error Updating Controller", "Could not connect to controller to update settings.", MessageBoxOption.ErrorOk, 0.8).ShowDialog();

                    // Choosing yes closes with true even though the upload failed; choosing no
                    // leaves the window open for another try.
                    bool? dialogResult = new SoltedexMessageBoxV2("Soltedex Access Control - Elevator", "Continue?", "Would you like to bypass uploading these settings to the selected door and controller?", MessageBoxOption.YesNo, 0.8).ShowDialog();
                    if (dialogResult == true)
                    {
                        DialogResult = true;
                        Close();
                    }
                }
            }
            else
            {
                new SoltedexMessageBoxV2("Soltedex Access Control - Elevator Controller", "Error Updating Controller", "Could not update controller settings.", MessageBoxOption.ErrorOk, 0.8).ShowDialog();
                // In WPF, setting DialogResult on a window shown with ShowDialog also closes it,
                // so this path ends the dialog too.
                DialogResult = false;
            }

            btnOk.IsEnabled = btnCancel.IsEnabled = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing with false lets the caller skip any reload.
            DialogResult = false;
            Close();
        }
    }
}
