/*
 * Dialog for creating or editing an elevator controller record. The constructor fills the form
 * from the given controller in Edit mode. The OK handler validates the fields, then either adds a
 * new controller with the chosen floor count or updates the existing one. When the existing
 * controller's 32/64 floor type changes, it also adds or deletes floor records. The floor count
 * read at construction is kept in a field so OK can compare it with the newly chosen type, and a
 * separate parameters dialog whose success also closes this window can be opened for the same
 * controller and connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AccessControlLibrary;
using AccessControlLibrary.LiftController;
using IxviLio;
using VelraVia;
using VelraVia.MessageBox;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ElevatorControllerWindow.xaml
    /// </summary>
    public partial class ElevatorControllerWindow : Window
    {
        /// <summary>
        /// Selects which branch both the constructor and the OK handler take.
        /// </summary>
        private WindowTypeEnum windowType;
        /// <summary>
        /// In Edit mode this is the caller's instance, changed in place by OK. In Add mode it stays
        /// null until OK builds a new one.
        /// </summary>
        private LiftController controller;
        /// <summary>
        /// Only assigned in Edit mode. It is passed on to the parameters dialog.
        /// </summary>
        private AccessControlSocket networkController;

        /// <summary>
        /// Number of cached floor records belonging to this controller when the window opened. It
        /// stays 0 in Add mode.
        /// </summary>
        private int _floorCount;

        public ElevatorControllerWindow(WindowTypeEnum type, AccessControlSocket network = null, LiftController controller = null)
        {
            InitializeComponent();

            windowType = type;

            switch (type)
            {
                case WindowTypeEnum.Add:
                    {
                        Title = "Add Elevator Controller";
                        // No controller or connection exists in Add mode, so the settings group is
                        // disabled.
                        gbSettings.IsEnabled = false;
                        break;
                    }
                case WindowTypeEnum.Edit:
                    {
                        Title = "Edit Elevator Controller";
                        this.controller = controller;
                        networkController = network;

                        // Counts the cached floor records for this controller. For example, 64
                        // records select index 1 below.
                        _floorCount = AccessControlStoredVariables.Floors.Where(x => x.LiftControllerID == controller.LiftControllerID).Count();

                        // Any count other than 32 or 64 leaves cbType at its initial selection.
                        switch (_floorCount)
                        {
                            case 32: { cbType.SelectedIndex = 0; break; } // 32 floors
                            case 64: { cbType.SelectedIndex = 1; break; } // 64 floors
                        }

                        txtDescription.Text = controller.Description;
                        txtSerial.Text = controller.SerialNumber;

                        txtIp.Text = controller.IpAddress;
                        txtPort.Text = controller.Port.ToString();

                        // The checkbox shows the inverse of Enabled. OK writes the inverse back.
                        cbIsControllerDisabled.IsChecked = !controller.Enabled;

                        gbSettings.IsEnabled = true;

                        break;
                    }
            }

            topBar.AttachWindow(this);
        }

        private void btnControllerParams_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns a nullable bool, so only an explicit true also closes this window
            // with a true result.
            var elevatorControllerParametersWindow = new ElevatorControllerParameters(controller, networkController).ShowDialog();

            if (elevatorControllerParametersWindow == true)
            {
                DialogResult = true;
                Close();
            }
        }

        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled through validation and the awaited database calls, so a
            // second submit or a cancel cannot start while saving.
            btnOk.IsEnabled = btnCancel.IsEnabled = false;

            // The list initializer runs every helper, so each field is checked rather than
            // stopping at the first failure.
            var fieldsValidation = new List<bool>
            {
                VelraVia.Helpers.ValidateText("Controller Description", txtDescription.Text),
                VelraVia.Helpers.ValidateText("Serial Number", txtSerial.Text),
                VelraVia.Helpers.ValidateComboBox("Controller Type", cbType.SelectedIndex, 0),
                VelraVia.Helpers.ValidateIPv4("IP Address", txtIp.Text),
                VelraVia.Helpers.IsNumber("Port", txtPort.Text)
            };

            // If any check fails, the buttons are re-enabled and nothing is saved.
            if (!fieldsValidation.All(x => x))
            {
                btnOk.IsEnabled = btnCancel.IsEnabled = true;
                return;
            }
            try
            {
                // Stays 32 when no item is selected or the tag matches neither case.
                var maxFloors = 32;

                switch (windowType)
                {
                    case WindowTypeEnum.Add:
                        {
                            // A new controller is always enabled. The alarm, timing, duress and
                            // group values are fixed here and not taken from the form, and the
                            // disabled checkbox is not read in Add mode.
                            controller = new LiftController
                            {
                                IpAddress = txtIp.Text,
                                Port = Convert.ToInt32(txtPort.Text),
                                Description = txtDescription.Text,
                                SerialNumber = txtSerial.Text,
                                Enabled = true,
                                AlarmOut_InvalidCard = false,
                                AlarmOut_InvalidTime = false,
                                AlarmTime = 5,
                                Direct = false,
                                Duress = 1234,
                                FirstFloorDelay = 10,
                                OpenTime = 2,
                                Group = 1
                            };

                            var item = cbType.SelectedItem as ComboBoxItem;
                            if (item != null)
                            {
                                // The type comes from the selected item's Tag string, not from its
                                // index.
                                switch (item.Tag?.ToString())
                                {
                                    case "elevator-32": { maxFloors = 32; break; }
                                    case "elevator-64": { maxFloors = 64; break; }
                                }
                            }

                            // The chosen floor count goes along with the new controller. A null
                            // result counts as failure.
                            var liftControllerAdd = await LiftControlDatabaseManager.AddLiftControllerAsync(controller, maxFloors);

                            if (liftControllerAdd != null)
                            {
                                DialogResult = true;
                                Close();
                            }
                            else
                            {
                                new SoltedexMessageBoxV2("Soltedex Access Control - Controller", "Error Adding Elevator Controller", "Could not add controller.", MessageBoxOption.OK, 0.8).ShowDialog();
                                DialogResult = false;
                            }

                            break;
                        }
                    case WindowTypeEnum.Edit:
                        {
                            // The caller's object is changed here, before any database call runs.
                            controller.IpAddress = txtIp.Text;
                            controller.Port = Convert.ToInt32(txtPort.Text);
                            controller.Description = txtDescription.Text;
                            controller.SerialNumber = txtSerial.Text;
                            controller.Enabled = !cbIsControllerDisabled.IsChecked.Value;

                            var item = cbType.SelectedItem as ComboBoxItem;
                            if (item != null)
                            {
                                switch (item.Tag?.ToString())
                                {
                                    case "elevator-32": { maxFloors = 32; break; }
                                    case "elevator-64": { maxFloors = 64; break; }
                                }
                            }

                            // Only the 32-to-64 and 64-to-32 transitions change floor records. Any
                            // other mismatch, such as 40 versus 32, leaves the floors as they are.
                            if (_floorCount != maxFloors)
                            {
                                if (_floorCount == 32 && maxFloors == 64)
                                {
                                    // For example, i runs from 32 to 63, so floors 33 through 64
                                    // are added one awaited call at a time.
                                    for (int i = 32; i < maxFloors; i++)
                                    {
                                        await LiftControlDatabaseManager.AddFloor(controller.LiftControllerID, i + 1);
                                    }
                                }
                                else if (_floorCount == 64 && maxFloors == 32)
                                {
                                    // ToList takes a snapshot of the cached floors numbered above
                                    // 32 before any deletion, and each one is then deleted by its
                                    // ID in turn.
                                    var floorsRemove = AccessControlStoredVariables.Floors.Where(x => x.LiftControllerID == controller.LiftControllerID && x.FloorNumber > 32).ToList();

                                    for (int i = 0; i < floorsRemove.Count; i++)
                                    {
                                        await LiftControlDatabaseManager.DeleteFloor(floorsRemove[i].FloorID);
                                    }
                                }
                            }

                            // The controller update runs after the floor changes. A null result
                            // counts as failure.
                            var liftControllerUpdate = await LiftControlDatabaseManager.UpdateLiftControllerAsync(controller);

                            if (liftControllerUpdate != null)
                            {
                                DialogResult = true;
                                Close();
                            }
                            else
                            {
                                new SoltedexMessageBoxV2("Soltedex Access Control - Controller", "Error Updating Elevator Controller", "Could not update controller settings.", MessageBoxOption.OK, 0.8).ShowDialog();
                                DialogResult = false;
                            }

                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a port conversion or database error, shows its message
                // under a title built from windowType, such as "Edit Controller Error".
                // DialogResult is left unset.
                new SoltedexMessageBoxV2("Soltedex Access Control - Controller", $"{windowType} Controller Error", ex.Message, MessageBoxOption.OK, 0.8).ShowDialog();
            }

            // Every path past validation reaches this line, including failures, so the user can
            // retry.
            btnOk.IsEnabled = btnCancel.IsEnabled = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false reports cancellation to the ShowDialog caller.
            DialogResult = false;
            Close();
        }
    }
}
