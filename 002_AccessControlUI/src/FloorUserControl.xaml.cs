/*
 * Shows one floor of an elevator controller as a tile that has a description and a state image.
 * Setting State swaps the image on the UI thread. Both the menu item and a double-click open
 * FloorParameters for the floor and raise FloorParametersUpdated when it returns OK.
 * ActivateFloor_Click sends the Open instruction for this floor to the controller.
 */
using AccessControlLibrary.LiftController;
using IxviLio;
using VelraVia.MessageBox;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System;
using System.Timers;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for FloorUserControl.xaml
    /// </summary>
    public partial class FloorUserControl : UserControl
    {
        public enum ElevatorState
        {
            Inactive,
            Active
        }

        private ElevatorState _state;
        /// <summary>
        /// Raised only after FloorParameters returns true, so listeners can refresh the floor's
        /// description and active state.
        /// </summary>
        public event EventHandler FloorParametersUpdated;
        protected virtual void OnFloorParametersUpdated()
        {
            EventHandler handler = FloorParametersUpdated;
            handler?.Invoke(this, new EventArgs());
        }

        public AccessControlSocket IElevatorController { get; private set; }
        public Floor Floor { get; private set; }
        public int FloorNumber { get; private set; }
        public ElevatorState State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                // Assigning State always redraws, even if the value is unchanged.
                SetLiftStatus(value);
            }
        }

        /// <summary>
        /// Leaves Floor and the controller unset, so the parameter and activate actions need the
        /// other constructor.
        /// </summary>
        public FloorUserControl()
        {
            InitializeComponent();
        }

        public FloorUserControl(Floor floor, AccessControlSocket _IElevatorController)
        {
            InitializeComponent();
            IElevatorController = _IElevatorController;
            Floor = floor;
            FloorNumber = floor.FloorNumber;
            lblDoorDescription.Text = floor.Description;
        }

        private void SetLiftStatus(ElevatorState state)
        {
            // Dispatcher.Invoke lets State be set from non-UI threads, such as a socket callback.
            // The call blocks until the image has been changed.
            this.Dispatcher.Invoke(() =>
            {
                switch (state)
                {
                    case ElevatorState.Inactive:
                        {
                            imgFloor.Source = new BitmapImage(new Uri(@"/Images/lift_idle.png", UriKind.RelativeOrAbsolute));
                            break;
                        }
                    case ElevatorState.Active:
                        {
                            imgFloor.Source = new BitmapImage(new Uri(@"/Images/lift_active.png", UriKind.RelativeOrAbsolute));
                            break;
                        }
                }
            });
        }
        private void OpenFloorDoorParameters_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the double-click path, this handler does not check the login level.
            var parameters = new FloorParameters(Floor);
            bool? result = parameters.ShowDialog();
            if (result == true)
            {
                OnFloorParametersUpdated();
            }
        }

        /// <summary>
        /// Opening parameters by double-click needs a login of Installer or above.
        /// </summary>
        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (AccessControlStoredVariables.UserLogin >= AuthUser.Installer)
            {
                var parameters = new FloorParameters(Floor);
                bool? result = parameters.ShowDialog();
                if (result == true)
                {
                    OnFloorParametersUpdated();
                }
            }
        }

        /// <summary>
        /// Timer callback for the System.Timers.Timer that raised it. It runs on a thread-pool
        /// thread. It stops and disposes that timer and writes _state directly, so SetLiftStatus is
        /// not called and the image is left as it is.
        /// </summary>
        private void OnTimedDoorEvent(object sender, ElapsedEventArgs e)
        {
            var t = sender as Timer;
            t.Stop();
            t.Dispose();
            _state = ElevatorState.Inactive;
        }


        public async void ActivateFloor_Click(object sender, RoutedEventArgs e)
        {
            // The floor number is narrowed to a byte for the instruction. Only a non-null Response
            // is read, and its first data byte is taken.
            var response = await IElevatorController.SendInstructionWithResponse(Instruction.Control.Open((byte)FloorNumber));

            if (response.Response != null)
            {
                var result = response.Response.Data[0];
            }
        }
        private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {

        }
    }
}
