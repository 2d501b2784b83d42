/*
 * Edits the alarm time, fire alarm time, duress password and door interlocking of one controller,
 * both on the device and in storage. The constructor unpacks the stored interlock bitmask into
 * check boxes enabled by door count, fills the time and password fields, and adds one message row
 * per door. It also binds the functions panel when the socket's Tag holds ControllerFunctions. OK
 * validates the numbers and writes them into the Controller object. It then packs the check boxes
 * back into the same bitmask, sends the settings over the socket, and saves them through
 * AccessControlManager.
 */
using AccessControlLibrary.AccessController;
using IxviLio;
using VelraVia;
using VelraVia.MessageBox;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ControllerParameters.xaml
    /// </summary>
    public partial class ControllerParameters : Window
    {
        #region Fields

        private Controller controller;
        private AccessControlSocket networkController;

        #endregion

        #region Constructors

        public ControllerParameters(Controller controller, AccessControlSocket network)
        {
            InitializeComponent();

            this.controller = controller;

            this.networkController = network;

            // Only a door count of 2 or 4 enables any interlock box; every other count leaves them
            // all disabled.
            cbInterlock12.IsEnabled = cbInterlock34.IsEnabled = cbInterlock123.IsEnabled = cbInterlock1234.IsEnabled = false;

            // InterlockingDoors must hold a value here. The value becomes a 32-bit BitArray cut to
            // its low 8 bits: bit 0 is the 1-2 interlock, bit 1 the 3-4, bit 2 the 1-2-3 and bit 3
            // the 1-2-3-4, matching the masks OK writes. For example, 5 checks cbInterlock12 and
            // cbInterlock123.
            var bits = new BitArray(new int[] { controller.InterlockingDoors.Value });
            bits.Length = 8;

            bool[] lb = new bool[bits.Count];

            bits.CopyTo(lb, 0);

            if (controller.NumberOfDoors == 2)
            {
                cbInterlock12.IsEnabled = true;

                this.cbInterlock12.IsChecked = bits[0];
            }
            else if (controller.NumberOfDoors == 4)
            {
                cbInterlock12.IsEnabled = cbInterlock34.IsEnabled = cbInterlock123.IsEnabled = cbInterlock1234.IsEnabled = true;

                this.cbInterlock12.IsChecked = bits[0];
                this.cbInterlock34.IsChecked = bits[1];
                this.cbInterlock123.IsChecked = bits[2];
                this.cbInterlock1234.IsChecked = bits[3];
            }

            this.cbFireAlarmTime.Items.Add(10);
            this.cbFireAlarmTime.Items.Add(20);
            this.cbFireAlarmTime.Items.Add(30);
            this.cbFireAlarmTime.Items.Add(60);
            this.cbFireAlarmTime.Items.Add(120);
            this.cbFireAlarmTime.Items.Add(360);
            this.cbFireAlarmTime.Items.Add(3600);

            cbAlarmTime.Text = controller.AlarmTime.ToString();
            cbFireAlarmTime.Text = controller.FireTime.ToString();

            txtDuressPassword.Text = controller.Duress.ToString();

            // One message row is added per door, lettered from code 65 upward so door 1 is A and
            // door 2 is B; each box lists the names of the MSG enum.
            for (int i = 0; i < controller.NumberOfDoors; i++)
            {
                Label lblMsg = new Label()
                {
                    Content = string.Format("MSG {0}:", (char)(65 + i)),
                    Margin = new Thickness(5),
                    Width = 125,
                    FontSize = 11,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center
                };

                ComboBox cbMsg = new ComboBox
                {
                    Margin = new Thickness(5),
                    Width = 100,
                    FontSize = 11,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    Padding = new Thickness(5, 0, 0, 0),
                    Height = 30,
                    ItemsSource = System.Enum.GetNames(typeof(MSG))
                };

                StackPanel sp = new StackPanel()
                {
                    Orientation = Orientation.Horizontal
                };
                sp.Children.Add(lblMsg);
                sp.Children.Add(cbMsg);

                spMSG.Children.Add(sp);
            }

            //Get the controller properties
            if (network.Tag != null && network.Tag is ControllerFunctions)
            {
                this.lblVersion.Content = string.Format("v{0}", network.Version.ToString());
                this.spFunctions.DataContext = network.Tag as ControllerFunctions;
            }
            else
            {
                spFunctions.IsEnabled = false;
            }

            topBar.AttachWindow(this);
        }

        #endregion

        #region EventMethods

        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled across the awaited network call so the settings cannot be
            // sent twice.
            btnCancel.IsEnabled = btnOk.IsEnabled = false;

            List<bool> checkText = new List<bool>
            {
                Helpers.IsNumber("Alarm Time", cbAlarmTime.Text),
                Helpers.IsNumber("Fire Alarm Time", cbFireAlarmTime.Text),
                Helpers.IsNumber("Duress Password", txtDuressPassword.Text)
            };

            if (!checkText.All(x => x == true))
            {
                btnCancel.IsEnabled = btnOk.IsEnabled = true;
                return;
            }

            // The Controller passed in is changed in place before anything is sent, so it holds
            // the new values whatever the outcome.
            controller.AlarmTime = System.Convert.ToInt32(cbAlarmTime.Text);
            controller.FireTime = System.Convert.ToInt32(cbFireAlarmTime.Text);

            controller.Duress = System.Convert.ToInt32(txtDuressPassword.Text);

            // Each box adds its own bit, so the sum equals a bitwise OR; with 1-2 and 1-2-3-4
            // checked, 0x01 + 0x08 = 0x09, the layout the constructor reads.
            byte interLock = 0x00;

            interLock += (byte)((cbInterlock12.IsChecked == true) ? 0x01 : 0x00);
            interLock += (byte)((cbInterlock34.IsChecked == true) ? 0x02 : 0x00);
            interLock += (byte)((cbInterlock123.IsChecked == true) ? 0x04 : 0x00);
            interLock += (byte)((cbInterlock1234.IsChecked == true) ? 0x08 : 0x00);

            controller.InterlockingDoors = System.Convert.ToInt32(interLock);

            var tcp = await networkController.SendInstructionWithResponse(Instruction.Settings.SetDoorControllerParameter
                ((short)controller.FireTime.Value, (short)controller.AlarmTime.Value, interLock,
                controller.Duress.Value));

            // Storage is updated whether or not the controller answered, so the saved settings can
            // differ from the device's.
            var result = AccessControlManager.UpdateController(controller);

            if (result != null)
            {
                // Only a response whose first data byte is 0x06 counts as the controller accepting
                // the settings.
                if (tcp.Response != null && tcp.Response.Data[0] == (byte)0x06)
                {
                    this.DialogResult = true;
                    this.Close();
                }
                else
                {
                    new SoltedexMessageBoxV2("Soltedex Access Control - Controller", "Error Updating Controller", "Could not connect to controller to update settings.").ShowDialog();

                    // OK closes the dialog as a success with only storage changed; Cancel leaves
                    // it open, and the buttons are re-enabled below.
                    bool? continueUpload = new SoltedexMessageBoxV2("Soltedex Access Control - Door", "Continue?", "Would you like to bypass " +
                        "uploading these settings to the selected door and controller?", MessageBoxOption.OkCancel).ShowDialog();
                    if (continueUpload == true)
                    {
                        this.DialogResult = true;
                        this.Close();
                    }
                }
            }
            else
            {
                new SoltedexMessageBoxV2("Soltedex Access Control - Controller", "Error Updating Controller", "Could not update controller settings.").ShowDialog();
                // Setting DialogResult on a dialog also closes it.
                this.DialogResult = false;
            }

            btnCancel.IsEnabled = btnOk.IsEnabled = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        #endregion
    }
}
