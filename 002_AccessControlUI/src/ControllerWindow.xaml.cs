/*
 * Shows a dialog that either creates a new access controller or edits an existing one, depending
 * on the mode passed to the constructor. In edit mode the constructor copies the controller's
 * stored values into the form and enables the settings group. In add mode the form starts empty
 * and that group stays disabled. The OK handler validates every field. It then either registers a
 * new controller and gives it one door-access row per existing access group, or writes the edited
 * values back through the manager. DialogResult tells the caller whether a save succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using AccessControlLibrary.AccessController;
using IxviLio;
using VelraVia;
using VelraVia.MessageBox;
using Binary = System.Data.Linq.Binary;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ControllerWindow.xaml
    /// </summary>
    public partial class ControllerWindow : Window
    {
        /// <summary>
        /// Fixed at construction; the OK handler switches on it to choose between creating and
        /// updating.
        /// </summary>
        private WindowTypeEnum windowType;

        /// <summary>
        /// Null in add mode until OK builds a new instance; in edit mode it is the caller's object,
        /// which OK changes in place before saving.
        /// </summary>
        private Controller controller;
        /// <summary>
        /// Set only in edit mode, and only passed on to the controller parameters dialog.
        /// </summary>
        private AccessControlSocket networkController;

        public ControllerWindow(WindowTypeEnum type, AccessControlSocket network = null, Controller controller = null)
        {
            #region wpf

            InitializeComponent(); //wpf

            #endregion

            this.windowType = type;

            #region wpf

            switch (type)
            {
                case WindowTypeEnum.Add:
                    Title = "Add Controller";
                    // No stored controller exists yet, so there is nothing to configure in the
                    // settings group.
                    gbSettings.IsEnabled = false;
                    break;
                case WindowTypeEnum.Edit:
                    Title = "Edit Controller";

                    this.controller = controller;
                    this.networkController = network;

                    txtDescription.Text = controller.Description.Trim();
                    txtSerial.Text = controller.SerialNumber.Trim();
                    txtIp.Text = controller.IpAddress;
                    txtPort.Text = controller.Port.ToString();

                    // The checkbox shows the inverse of Enabled, so an enabled controller appears
                    // unchecked.
                    cbIsControllerDisabled.IsChecked = !controller.Enabled;
                    // Selects the type by display text built from the door count, e.g. 4 doors
                    // gives "4 Door". The text must match an item in the combo box for the type to
                    // show as selected.
                    cbType.Text = controller.NumberOfDoors + " Door";
                    gbSettings.IsEnabled = true;
                    break;
            }

            topBar.AttachWindow(this);

            #endregion
        }

        private void btnControllerParams_Click(object sender, RoutedEventArgs e)
        {
            // A confirmed parameters dialog also closes this window with a positive result, so the
            // caller treats it as a completed edit.
            if (new ControllerParameters(controller, networkController).ShowDialog() == true)
            {
                DialogResult = true;
                Close();
            }
        }

        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled for the whole save so a second click cannot start another
            // save or cancel partway through.
            btnOk.IsEnabled = btnCancel.IsEnabled = false;

            // Putting the checks into a list runs all five before All is evaluated, so no
            // validator is skipped after the first failure.
            if (new List<bool>
            {
                Helpers.ValidateText("Controller Description", txtDescription.Text),
                Helpers.ValidateText("Serial Number", txtSerial.Text),
                Helpers.ValidateComboBox("Controller Type", cbType.SelectedIndex, 1),
                Helpers.ValidateIPv4("IP Address", txtIp.Text),
                Helpers.IsNumber("Port", txtPort.Text)
            }.All(x => x) == false)
            {
                btnOk.IsEnabled = btnCancel.IsEnabled = true;
                return;
            }
            else
            {
                try
                {
                    switch (windowType)
                    {
                        case WindowTypeEnum.Add:
                            // The door count comes from the Tag of the selected type item, not
                            // from its display text.
                            controller = new Controller
                            {
                                IpAddress = txtIp.Text.Trim(),
                                Port = Convert.ToInt32(txtPort.Text.Trim()),
                                Description = txtDescription.Text.Trim(),
                                SerialNumber = txtSerial.Text.Trim(),
                                NumberOfDoors = Convert.ToInt32((cbType.SelectedItem as System.Windows.Controls.ComboBoxItem).Tag)
                            };

                            var _ipArray = controller.IpAddress.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                            Controller _newController = AccessControlManager.AddController(controller.Description,
                                new IPEndPoint(new IPAddress(new byte[]
                                {
                                    Convert.ToByte(_ipArray[0]), Convert.ToByte(_ipArray[1]), Convert.ToByte(_ipArray[2]),
                                    Convert.ToByte(_ipArray[3])
                                }), controller.Port),
                                0x0000,
                                controller.NumberOfDoors,
                                controller.SerialNumber
                                );

                            // A null result from AddController means no controller was created, so
                            // no door accesses are added.
                            if (_newController != null)
                            {
                                //add door acces from add door access groups
                                await Task.Run(() =>
                                {
                                    // Runs on a worker thread through Task.Run; the await resumes
                                    // on the UI thread, where DialogResult and Close can be used.
                                    using (var ctx =
                                        new AccessControlManager.DynamicAccessControlDataClassesDataContext())
                                    {
                                        var accessGroupIDs = ctx.AccessGroups.Select(ag => new { AccessGroupID = ag.AccessGroupID });

                                        if (accessGroupIDs != null && accessGroupIDs.Count() > 0)
                                        {
                                            var listIds = accessGroupIDs.ToList();

                                            var listDoorAccesses = new List<DoorAccess>();

                                            foreach (var id in listIds)
                                            {
                                                // Each access group gets one row for the new
                                                // controller, with an access level of four zero
                                                // bytes and an empty description.
                                                listDoorAccesses.Add(new DoorAccess
                                                {
                                                    AccessGroupID = id.AccessGroupID,
                                                    AccessLevel = new Binary(new byte[] { 0x00, 0x00, 0x00, 0x00 }),
                                                    ControllerID = _newController.ControllerID,
                                                    Description = ""
                                                });
                                            }

                                            // All rows are inserted in one SubmitChanges call.
                                            // With no access groups nothing is written, and the
                                            // window still closes with success.
                                            ctx.DoorAccesses.InsertAllOnSubmit(listDoorAccesses);
                                            ctx.SubmitChanges();
                                        }
                                    }
                                });

                                DialogResult = true;
                                Close();
                            }
                            else
                            {
                                new SoltedexMessageBoxV2("Soltedex Access Control - Controller", "Error Adding Controller",
                                    "Could not add controller.", MessageBoxOption.Close).ShowDialog();
                                // Setting DialogResult on a window shown with ShowDialog closes
                                // it, so a failed add also ends the dialog, with a false result.
                                DialogResult = false;
                            }
                            break;

                        case WindowTypeEnum.Edit:
                            controller.IpAddress = txtIp.Text.Trim();
                            controller.Port = Convert.ToInt32(txtPort.Text.Trim());
                            controller.Description = txtDescription.Text.Trim();
                            controller.SerialNumber = txtSerial.Text.Trim();
                            controller.NumberOfDoors = Convert.ToInt32((cbType.SelectedItem as System.Windows.Controls.ComboBoxItem).Tag);
                            controller.Enabled = !cbIsControllerDisabled.IsChecked.Value;

                            // A null return from UpdateController counts as a failed save.
                            if (AccessControlManager.UpdateController(controller) != null)
                            {
                                DialogResult = true;
                                Close();
                            }
                            else
                            {
                                new SoltedexMessageBoxV2("Soltedex Access Control - Controller", "Error Updating Controller",
                                    "Could not update controller settings.", MessageBoxOption.Close).ShowDialog();
                                DialogResult = false;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from conversions, the manager calls or the database land here.
                    // The title names the mode, e.g. "Edit Controller Error", and the window stays
                    // open.
                    new SoltedexMessageBoxV2("Soltedex Access Control - Controller", windowType.ToString() + " Controller Error", ex.Message,
                        MessageBoxOption.Close).ShowDialog();
                }

            }

            btnOk.IsEnabled = btnCancel.IsEnabled = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
