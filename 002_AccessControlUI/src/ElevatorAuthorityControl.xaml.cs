/*
 * Shows which floors of one lift controller are authorized and lets the user change them by
 * selecting list items. The byte constructor unpacks an authority bitmask into FloorAuthority,
 * then LoadFloors fetches the controller's floors and builds one item per floor. Each selection
 * change writes FloorAuthority and raises ElevatorFloorClicked, so the owner reads the list after
 * every change.
 */
using AccessControlLibrary.LiftController;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ElevatorAuthorityControl.xaml
    /// </summary>
    public partial class ElevatorAuthorityControl : UserControl
    {
        public event EventHandler ElevatorFloorClicked;
        private List<Floor> Floors;

        protected virtual void OnElevatorFloorClicked()
        {
            ElevatorFloorClicked?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// One flag per floor, indexed by FloorNumber - 1; the byte constructor gives it 64
        /// entries, and the parameterless constructor leaves it null.
        /// </summary>
        public List<bool> FloorAuthority { get; set; }

        public LiftController ElevatorController { get; set; }

        /// <summary>
        /// Fills the list with 64 placeholder items that have no Tag and no handlers, so they never
        /// touch FloorAuthority.
        /// </summary>
        public ElevatorAuthorityControl()
        {
            InitializeComponent();

            lbFloor.Items.Clear();
            for (var i = 1; i <= 64; ++i)
            {
                ListBoxItem li = new ListBoxItem()
                {
                    Content = "Floor " + i.ToString(),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Colors.White),
                    Background = (TryFindResource("Soltedex Red") as SolidColorBrush),
                    Height = 40d,
                    Style = TryFindResource("SoltedexListBoxItemStyleDefault") as Style
                };

                lbFloor.Items.Add(li);
            }
        }

        /// <summary>
        /// Each byte covers eight floors, least significant bit first: byte 0 = 0x05 authorizes
        /// floors 1 and 3, and byte 1 covers floors 9 to 16.
        /// </summary>
        public ElevatorAuthorityControl(LiftController elevatorController, byte[] authority)
        {
            InitializeComponent();

            ElevatorController = elevatorController;
            lblControllerDescription.Text = ElevatorController.Description;

            bool[] workStation = new bool[64];

            try
            {
                List<bool> li = new List<bool>();

                for (var i = 0; i < authority.Length; i++)
                {
                    // The byte is widened to an int, and Length = 8 keeps only its low eight bits,
                    // so each byte adds exactly eight flags.
                    BitArray arr = new BitArray(new int[] { authority[i] })
                    {
                        Length = 8
                    };

                    bool[] temp = new bool[arr.Count];
                    arr.CopyTo(temp, 0);
                    li.AddRange(temp);
                }

                // Fewer than eight bytes leave the later floors false; if reading or copying
                // authority throws, the exception is swallowed and every floor stays false.
                li.CopyTo(workStation, 0);
            }
            catch { }

            FloorAuthority = workStation.ToList();

            LoadFloors();
        }

        private async void LoadFloors()
        {
            lbFloor.Items.Clear();

            // This runs after the constructor returns, so the list is empty until the call
            // completes, and a null result leaves it empty.
            Floors = await LiftControlDatabaseManager.GetFloorsByLiftController(ElevatorController.LiftControllerID);

            if (Floors != null)
            {
                // FloorAuthority is indexed by FloorNumber - 1, here as in the handlers.
                for (var i = 0; i < Floors.Count; ++i)
                {
                    // FloorNumber must lie in 1..64 or indexing FloorAuthority throws; inactive
                    // floors are listed but disabled.
                    ListBoxItem li = new ListBoxItem()
                    {
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                        Foreground = new SolidColorBrush(Colors.White),
                        Background = (TryFindResource("Soltedex Red") as SolidColorBrush),
                        Height = 40d,
                        Content = string.Format("{0} {1}",Floors[i].Description, FloorAuthority[Floors[i].FloorNumber - 1] ? "✓" : ""),
                        Tag = Floors[i],
                        IsEnabled = Floors[i].Active,
                        IsSelected = FloorAuthority[Floors[i].FloorNumber - 1],
                        Style = TryFindResource("SoltedexListBoxItemStyleDefault") as Style
                    };

                    // Handlers are attached after IsSelected is set in the initializer, so
                    // building the list raises no change events.
                    li.Selected += Li_SelectedState;
                    li.Unselected += Li_SelectedState;

                    lbFloor.Items.Add(li);
                }
            }
        }

        /// <summary>
        /// Same update for a CheckBox whose Tag is a Floor; IsChecked.Value throws if the box is
        /// indeterminate.
        /// </summary>
        private void Chk_CheckedState(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            Floor floor = chk.Tag as Floor;
            FloorAuthority[floor.FloorNumber - 1] = chk.IsChecked.Value;
            OnElevatorFloorClicked();
        }

        /// <summary>
        /// Serves both Selected and Unselected by reading the item's current IsSelected, so one
        /// handler sets the flag and the check mark either way.
        /// </summary>
        private void Li_SelectedState(object sender, System.Windows.RoutedEventArgs e)
        {
            ListBoxItem li = sender as ListBoxItem;
            Floor floor = li.Tag as Floor;
            FloorAuthority[floor.FloorNumber - 1] = li.IsSelected;
            li.Content = string.Format("{0} {1}", floor.Description, li.IsSelected ? "✓" : "");

            OnElevatorFloorClicked();
        }
    }
}
