/*
 * Manages door access controllers in a WPF view. It loads controller and area records through
 * AccessControlManager, builds one AccessControlSocket per stored controller, and shows one
 * DoorUserControl tile per door. Shared state lives in AccessControlStoredVariables, where
 * DoorControllers and DoorControllerSockets are kept in the same order, so index i in one names
 * the same controller in the other. Setup runs LoadControllers, then InitialiseControllers, then
 * InitialiseDoorControls, then ConnectToControllers, and the add, edit, delete and refresh paths
 * replay that sequence. Socket events update connection flags and tile state on the dispatcher,
 * and they buffer swipe and alarm records per controller until the last event of a burst, when the
 * buffer is uploaded to the recent-events view. Menu handlers send bulk door commands, alarm
 * switches, parameter and time-zone uploads, time sync, reset and restart to the controllers.
 */
using AccessControlLibrary.AccessController;
using AccessControlLibrary.LiftController;
using IxviLio;
using static IxviLio.Instruction;
using VelraVia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;


namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ControllerUserControl.xaml
    /// </summary>
    public partial class ControllerUserControl : UserControl
    {
        /// <summary>
        /// Set to the most recently constructed instance in the constructor, so other controls can
        /// reach this one without holding a reference.
        /// </summary>
        public static ControllerUserControl Current;
        /// <summary>
        /// Loaded fires each time the control re-enters the visual tree. This flag makes sure
        /// sockets, tiles and connections are only set up on the first Loaded.
        /// </summary>
        private bool hasLoadedFirstTime = false;

        /// <summary>
        /// Card swipe records buffered per ControllerID while a controller reports more events to
        /// follow. A controller's list is uploaded and cleared on the last event of its burst. The
        /// key stays in the dictionary with an empty list, so a later burst appends to it.
        /// </summary>
        internal Dictionary<int, List<CardSwipeEvent>> tempSwipeEvents = new Dictionary<int, List<CardSwipeEvent>>();
        /// <summary>
        /// Alarm records buffered the same way as tempSwipeEvents. Both dictionaries, plus the
        /// elevator buffer, must be empty before the recent-events loading indicator is hidden.
        /// </summary>
        internal Dictionary<int, List<AlarmEvent>> tempAlarmEvents = new Dictionary<int, List<AlarmEvent>>();

        /// <summary>
        /// Row captured when its context menu opens or when it is double-clicked. The row menu
        /// handlers read its Item as a Controller to find the target controller.
        /// </summary>
        private DataGridRow selectedRow;
        private DataGridColumn sortColumn = null;
        /// <summary>
        /// Area taken from the Tag of the selected area list item. It is null for the "All" item,
        /// which has no Tag. ControllerUserControl_OnUpdatedDoor uses it to decide which filter to
        /// reapply after tiles are rebuilt.
        /// </summary>
        private Area selectedArea = null;

        /// <summary>
        /// Re-entry guard for RefreshControllers, so a second refresh request made while one is
        /// running returns at once.
        /// </summary>
        private bool isRefreshingDoorControllers = false;

        public ControllerUserControl()
        {
            InitializeComponent();
            Current = this;
            // Subscribes to a static manager event so that door record changes reload
            // AccessControlStoredVariables.Doors, which the swipe and alarm handlers search.
            AccessControlManager.OnDoorChanged += AccessControlManager_OnDoorChanged;

            dgDevices.Sorting += SearchResults_Sorting;

            // Areas must be loaded first because LoadAreas adds the "All" item at index 0, which
            // the next lines select.
            LoadAreas();
            // Reloads controller records and marks each one disconnected. Sockets and tiles are
            // not built here; that waits for the first Loaded event.
            LoadControllers(true);
            lbArea.SelectedIndex = 0;

            Loaded += ControllerUserControl_Loaded;
        }

        private async void ControllerUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!hasLoadedFirstTime)
            {
                hasLoadedFirstTime = true;

                // On first load the control waits one second, then builds sockets, then tiles
                // (each tile needs its socket), then applies the role view, and only then
                // connects.
                await Task.Delay(1000);
                await InitialiseControllers();
                InitialiseDoorControls();
                SetView();

                lbArea.SelectedIndex = 0;

                // No network connections are opened while the control is shown in the designer.
                if (!DesignerProperties.GetIsInDesignMode(this))
                    await ConnectToControllers();
            }

            // These run on every Loaded, not just the first, so the role view and row sizes follow
            // the current login and expander state.
            SetView();
            ResizeGrid();

            // The chained assignment clears both search boxes in one statement.
            txtSearchController.SearchText = txtSearchDoors.SearchText = "";
        }

        /// <summary>
        /// Tailors the layout to the login role. Only the User role loses the controller panel: it
        /// is collapsed, the grid is disabled and the doors expander is opened. Every other role
        /// gets the panel shown and the grid enabled.
        /// </summary>
        private void SetView()
        {
            if (AccessControlStoredVariables.UserLogin == AuthUser.User)
            {
                expControllers.Visibility = Visibility.Collapsed;
                expDoors.IsExpanded = true;
                dgDevices.IsEnabled = false;
                expControllers.IsExpanded = false;
                return;
            }
            else
            {
                expControllers.Visibility = Visibility.Visible;
                dgDevices.IsEnabled = true;
            }
        }

        /// <summary>
        /// Only the IpAddress column gets a custom sort. For any other column the handler returns
        /// before setting e.Handled, so the DataGrid's default sort applies.
        /// </summary>
        private void SearchResults_Sorting(object sender, DataGridSortingEventArgs e)
        {
            try
            {
                DataGridColumn column = e.Column;
                sortColumn = e.Column;
                if (column.SortMemberPath != "IpAddress")
                    return;

                IComparer compareLogic = null;

                e.Handled = true;
                // Any direction other than Ascending, including null on the first click, becomes
                // Ascending. A second click on an ascending column switches it to Descending.
                var direction = (column.SortDirection != ListSortDirection.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
                column.SortDirection = direction;

                // The cast requires the grid's default view to be a ListCollectionView. Any
                // exception here is caught below and written to the console, and the sort is left
                // unchanged.
                ListCollectionView lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(dgDevices.ItemsSource);

                // Setting CustomSort replaces the view's sort descriptions with the comparer,
                // which orders rows by the IpAddressSortHelper string form instead of the raw
                // address text.
                compareLogic = new IpAddressResultSort(direction, column.SortMemberPath);
                lcv.CustomSort = compareLogic;

            }
            catch (Exception ex) { Console.WriteLine("Error: " + ex.Message); }
        }

        private void AppComms_OnReceivedAsync(object sender, EventArgs e) { }

        /// <summary>
        /// Tears down every existing socket and builds a new one per stored controller, in the same
        /// order. Later code pairs DoorControllerSockets[i] with DoorControllers[i] by index, so the two
        /// lists must stay aligned.
        /// </summary>
        public async Task InitialiseControllers()
        {
            try
            {
                // The whole rebuild runs on a thread-pool thread. The only UI change inside it
                // goes through Dispatcher.Invoke.
                await Task.Run(() =>
                {
                    if (AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // Shows the initialising notice. InitialiseDoorControls collapses it
                            // again once it has built at least one tile.
                            txtDoorInit.Visibility = Visibility.Visible;
                        });

                        for (int i = 0; i < AccessControlStoredVariables.DoorControllerSockets.Count; i++)
                        {
                            if (AccessControlStoredVariables.DoorControllerSockets[i] != null)
                            {
                                // Handlers are detached before Dispose so that an old socket no
                                // longer holds delegates to this control and cannot raise events
                                // into it.
                                AccessControlStoredVariables.DoorControllerSockets[i].Heartbeat -= OnHeartbeat;
                                AccessControlStoredVariables.DoorControllerSockets[i].CardSwipeEvent -= OnCardSwipeEvent;
                                AccessControlStoredVariables.DoorControllerSockets[i].AlarmEvent -= OnAlarmEvent;
                                AccessControlStoredVariables.DoorControllerSockets[i].ControllerTimedOut -= OnControllerTimedOut;
                                AccessControlStoredVariables.DoorControllerSockets[i].ConnectionStatusChanged -= OnConnectionStatusChanged;

                                AccessControlStoredVariables.DoorControllerSockets[i].Dispose();
                            }
                        }
                    }

                    // The socket list is emptied and refilled below in DoorControllers order. This
                    // is what keeps index i aligned between the two lists.
                    AccessControlStoredVariables.DoorControllerSockets.Clear();

                    for (int i = 0; i < AccessControlStoredVariables.DoorControllers.Count; i++)
                    {
                        // Clears the displayed controller time. The next door heartbeat sets it
                        // again.
                        AccessControlStoredVariables.DoorControllers[i].ControllerTime = null;
                        var x = AccessControlStoredVariables.DoorControllers[i].IpAddress.Split(new char[] { '.' }, System.StringSplitOptions.RemoveEmptyEntries);
                        IPEndPoint ep = new IPEndPoint(new IPAddress(new byte[4] { Convert.ToByte(x[0]), Convert.ToByte(x[1]), Convert.ToByte(x[2]), Convert.ToByte(x[3]) }), AccessControlStoredVariables.DoorControllers[i].Port);

                        AccessControlStoredVariables.DoorControllerSockets.Add(new AccessControlSocket(ep.Address.ToString(), ep.Port, ControllerTypeEnum.Door, enabled: false, AccessControlStoredVariables.DoorControllers[i].ControllerID, 0));
                        AccessControlStoredVariables.DoorControllerSockets.Last().Heartbeat += OnHeartbeat;
                        AccessControlStoredVariables.DoorControllerSockets.Last().CardSwipeEvent += OnCardSwipeEvent;
                        AccessControlStoredVariables.DoorControllerSockets.Last().AlarmEvent += OnAlarmEvent;
                        AccessControlStoredVariables.DoorControllerSockets.Last().ControllerTimedOut += OnControllerTimedOut;
                        AccessControlStoredVariables.DoorControllerSockets.Last().ConnectionStatusChanged += OnConnectionStatusChanged;

                        // Only records marked Enabled get an enabled socket, and never at design
                        // time. The socket does not connect here; ConnectToControllers does that
                        // later.
                        if (AccessControlStoredVariables.DoorControllers[i].Enabled && !AccessControlStoredVariables.DesignTime)
                            AccessControlStoredVariables.DoorControllerSockets.Last().Enabled = true;
                    }

                    // Reloads door records so that swipe and alarm lookups by ControllerID and
                    // DoorNumber see the current set.
                    AccessControlStoredVariables.Doors = AccessControlManager.ListDoors();
                });
            }
            catch (Exception) { }
        }

        public async Task ConnectToControllers()
        {
            try
            {
                // Connects only when both lists are non-empty and equal in length. If an earlier
                // rebuild stopped part way, the counts differ and nothing is connected.
                if (AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0 &&
                    AccessControlStoredVariables.DoorControllers != null && AccessControlStoredVariables.DoorControllers.Count > 0 &&
                    AccessControlStoredVariables.DoorControllerSockets.Count == AccessControlStoredVariables.DoorControllers.Count)
                {
                    // This comparison relies on the enum order of AuthUser: only roles ordered
                    // below User see the loading overlay.
                    if (AccessControlStoredVariables.UserLogin < AuthUser.User)
                        AccessControlMain.Current.ShowLoading("Connecting to Controllers...");

                    // Marks door connecting as in progress. The elevator side's equivalent flag is
                    // checked below before the shared overlay is hidden.
                    AccessControlStoredVariables.IsDoorControllersConnecting = true;

                    // Controllers connect one at a time in list order. Each Connect is awaited,
                    // and a successful connection adds a 250 ms pause before the next controller.
                    for (int i = 0; i < AccessControlStoredVariables.DoorControllers.Count; i++)
                    {
                        if (AccessControlStoredVariables.DoorControllers[i].Enabled && !AccessControlStoredVariables.DesignTime)
                        {
                            // Sets the state to null, meaning unknown, so tiles and grid show
                            // neither connected nor disconnected while the attempt runs.
                            AccessControlStoredVariables.DoorControllers[i].isConnected = null;
                            await AccessControlStoredVariables.DoorControllerSockets[i].Connect();

                            if (AccessControlStoredVariables.DoorControllerSockets[i].IsConnected)
                                await Task.Delay(250);
                        }
                    }

                    AccessControlStoredVariables.IsDoorControllersConnecting = false;
                }
            }
            catch (Exception) { }

            // The loading overlay is shared with the elevator controllers, so it is hidden only
            // when they are not still connecting.
            if ((AccessControlStoredVariables.UserLogin < AuthUser.User) && !AccessControlStoredVariables.IsElevatorControllersConnecting)
                AccessControlMain.Current.HideLoading();
        }
        /// <summary>
        /// Rebuilds every door tile from the current sockets. A new tile copies its alarm and state
        /// from the previous tile with the same DoorID, so a rebuild does not blank the displayed
        /// status. The new tiles replace both the panel children and
        /// AccessControlStoredVariables.DoorsControl.
        /// </summary>
        private void InitialiseDoorControls()
        {
            List<DoorUserControl> items = new List<DoorUserControl>();
            try
            {
                // Captures the old tile list before the finally block replaces it, so previous
                // alarm and state can still be copied over.
                List<DoorUserControl> doorUserControls = AccessControlStoredVariables.DoorsControl;

                // With a null socket list, the lifted comparison against a null count is false and
                // the loop runs zero times.
                for (int i = 0; i < AccessControlStoredVariables.DoorControllerSockets?.Count; i++)
                {
                    var doors = AccessControlManager.ListDoorsByController(AccessControlStoredVariables.DoorControllerSockets[i].ControllerID);

                    for (int ii = 0; ii < doors.Count; ii++)
                    {
                        // Each tile keeps the socket it was created with. The bulk commands and
                        // the per-tile controls act through that socket.
                        DoorUserControl duc = new DoorUserControl(doors[ii], AccessControlStoredVariables.DoorControllerSockets[i]);
                        duc.OnDoorParametersUpdated += ControllerUserControl_OnUpdatedDoor;
                        if (doorUserControls != null)
                        {
                            DoorUserControl previousDoor = doorUserControls.Find(d => d.Door.DoorID == doors[ii].DoorID);
                            if (previousDoor != null)
                            {
                                duc.SetDoorAlarm(previousDoor.Alarm);
                                duc.SetDoorStatus(previousDoor.State);
                            }
                        }

                        // Active doors get opacity 1 only when their controller is enabled and
                        // connected, and 0.5 otherwise. Inactive doors are collapsed at opacity
                        // 0.33, so the filters can tell them apart.
                        if (doors[ii].Active)
                        {
                            // Indexed by i, so this relies on DoorControllers being in the same
                            // order as DoorControllerSockets.
                            var con = AccessControlStoredVariables.DoorControllers[i];
                            if (con.Enabled && con.isConnected == true)
                            {
                                duc.Opacity = 1;
                            }
                            else
                            {
                                // Admin and Soltedex can still operate tiles of offline
                                // controllers. Other roles get them disabled.
                                if (AccessControlStoredVariables.UserLogin == AuthUser.Admin || AccessControlStoredVariables.UserLogin == AuthUser.Soltedex)
                                    duc.IsEnabled = true;
                                else
                                    duc.IsEnabled = false;

                                duc.Opacity = 0.5;
                            }
                        }
                        else
                        {
                            duc.Visibility = Visibility.Collapsed;
                            duc.Opacity = 0.33;
                        }

                        items.Add(duc);
                    }
                }
            }
            catch (Exception) { return; }
            finally
            {
                // The finally block runs even after the catch returns, so tiles built before a
                // failure are still shown. When no tile was built, the panel and DoorsControl keep
                // their previous contents.
                if (items.Count > 0)
                {
                    wpDeviceItems.Children.Clear();
                    // A new list replaces the old one rather than clearing it. The old list was
                    // captured in doorUserControls and is only read before this point.
                    AccessControlStoredVariables.DoorsControl = new List<DoorUserControl>();
                    txtDoorInit.Visibility = Visibility.Collapsed;
                }

                foreach (DoorUserControl item in items)
                {
                    AccessControlStoredVariables.DoorsControl.Add(item);
                    // Panel children and DoorsControl are filled in the same order. The bulk
                    // handlers iterate DoorsControl and read each tile's own visibility.
                    wpDeviceItems.Children.Add(AccessControlStoredVariables.DoorsControl.Last());
                }
            }
        }

        /// <summary>
        /// Connecting resets the flag to unknown (null). Any other status copies the socket's own
        /// IsConnected.
        /// </summary>
        private void OnConnectionStatusChanged(object sender, ConnectionStateEnum e)
        {
            int conId = (sender as AccessControlSocket).ControllerID;
            // The record is found by ControllerID rather than by the socket's position, so this
            // handler does not depend on list alignment.
            int conIndex = AccessControlStoredVariables.DoorControllers.FindIndex(x => x.ControllerID == conId);

            if (e == ConnectionStateEnum.Connecting)
            {
                AccessControlStoredVariables.DoorControllers[conIndex].isConnected = null;
                return;
            }
            else
                AccessControlStoredVariables.DoorControllers[conIndex].isConnected = (sender as AccessControlSocket).IsConnected;
        }

        private void OnHeartbeat(object sender, HeartbeatResponse e)
        {
            try
            {
                // Only door controller heartbeats are handled; any other heartbeat type is
                // ignored.
                if (e is DoorControllerHeartbeat)
                {
                    DoorControllerHeartbeat heartbeat = e as DoorControllerHeartbeat;
                    // Tiles and records bound to the grid are touched only on the UI thread, so
                    // all the work runs inside Dispatcher.Invoke.
                    this.Dispatcher.Invoke(() =>
                    {
                        Controller controller = AccessControlStoredVariables.DoorControllers.Find(x => x.ControllerID == heartbeat.ControllerID);
                        AccessControlSocket socket = AccessControlStoredVariables.DoorControllerSockets.Find(x => x.ControllerID == heartbeat.ControllerID);

                        if (controller == null || socket == null)
                            return;

                        var con = new { Database = controller, Network = socket };
                        // Keeps the latest reported controller functions on the socket's Tag for
                        // other readers.
                        socket.Tag = heartbeat.ControllerFunctions;


                        // A controller disabled in the database but still connected is
                        // disconnected, and its tiles are not updated from this heartbeat.
                        if (!con.Database.Enabled && con.Network.IsConnected)
                        {
                            con.Network.Disconnect();
                            return;
                        }

                        // Selects this controller's tiles in DoorsControl order. Position i in
                        // this list is read as entry i in the heartbeat's lock, relay and contact
                        // arrays.
                        List<DoorUserControl> sortedDoors = AccessControlStoredVariables.DoorsControl.FindAll(x => x?.Controller.ControllerID == heartbeat.ControllerID);

                        // Any heartbeat proves the link is up, so a null or false state becomes
                        // true.
                        if (con.Database.isConnected != true)
                            con.Database.isConnected = true;

                        con.Database.ControllerTime = heartbeat.Time;

                        if (sortedDoors != null)
                        {
                            for (int i = 0; i < sortedDoors.Count; i++)
                            {
                                if (sortedDoors[i].Door.Active)
                                {
                                    // A heartbeat re-enables active tiles that a timeout had
                                    // greyed out or disabled.
                                    sortedDoors[i].IsEnabled = true;
                                    sortedDoors[i].Opacity = 1;

                                    // Per-door states are applied only when the lock and relay
                                    // arrays have at least one entry per tile.
                                    if (heartbeat.ControllerFunctions != null && heartbeat.ControllerFunctions.DoorLockState.Count >= sortedDoors.Count && heartbeat.ControllerFunctions.DoorRelayState.Count >= sortedDoors.Count)
                                    {
                                        // The first matching case wins. Locked and open gives
                                        // LockedOpened (Locked without monitoring). Locked gives
                                        // Locked. Relay activated and open gives UnlockedOpened
                                        // (Unlocked without monitoring). Relay activated gives
                                        // Unlocked. Open alone gives Opened (Closed without
                                        // monitoring). Anything else gives Closed. For example,
                                        // unlocked with relay activated and contact closed gives
                                        // Unlocked.
                                        if (heartbeat.ControllerFunctions.DoorLockState[i] == DoorLockEnum.Locked && heartbeat.ControllerFunctions.DoorContactState[i] == DoorContactEnum.Open)
                                        {
                                            // Operator left door open
                                            if (sortedDoors[i].Door.DoorMonitoring != null && sortedDoors[i].Door.DoorMonitoring == true)
                                                sortedDoors[i].SetDoorStatus(DoorUserControl.DoorState.LockedOpened);
                                            else
                                                sortedDoors[i].SetDoorStatus(DoorUserControl.DoorState.Locked);
                                        }
                                        else if (heartbeat.ControllerFunctions.DoorLockState[i] == DoorLockEnum.Locked)
                                            sortedDoors[i].SetDoorStatus(DoorUserControl.DoorState.Locked);
                                        else if (heartbeat.ControllerFunctions.DoorRelayState[i] == RelayEnum.RelayActivated && heartbeat.ControllerFunctions.DoorContactState[i] == DoorContactEnum.Open)
                                        {
                                            // Operator left door open
                                            if (sortedDoors[i].Door.DoorMonitoring != null && sortedDoors[i].Door.DoorMonitoring == true)
                                                sortedDoors[i].SetDoorStatus(DoorUserControl.DoorState.UnlockedOpened);
                                            else
                                                sortedDoors[i].SetDoorStatus(DoorUserControl.DoorState.Unlocked);
                                        }
                                        else if (heartbeat.ControllerFunctions.DoorRelayState[i] == RelayEnum.RelayActivated)
                                        {
                                            // An Alert alarm is cleared once the relay reports
                                            // activated. Any other alarm is kept.
                                            sortedDoors[i].SetDoorStatus(DoorUserControl.DoorState.Unlocked);
                                            if (sortedDoors[i].Alarm == DoorUserControl.DoorAlarm.Alert)
                                                sortedDoors[i].SetDoorAlarm(DoorUserControl.DoorAlarm.None);
                                        }
                                        else if (heartbeat.ControllerFunctions.DoorContactState[i] == DoorContactEnum.Open)
                                        {
                                            // Operator left door open
                                            if (sortedDoors[i].Door.DoorMonitoring != null && sortedDoors[i].Door.DoorMonitoring == true)
                                                sortedDoors[i].SetDoorStatus(DoorUserControl.DoorState.Opened);
                                            else
                                                sortedDoors[i].SetDoorStatus(DoorUserControl.DoorState.Closed);
                                        }
                                        else
                                        {
                                            // An OpenTooLong alarm is cleared only when the door
                                            // reads closed with neither lock nor relay active.
                                            // Other alarms, such as Fire, remain.
                                            sortedDoors[i].SetDoorStatus(DoorUserControl.DoorState.Closed);
                                            if (sortedDoors[i].Alarm == DoorUserControl.DoorAlarm.OpenTooLong)
                                                sortedDoors[i].SetDoorAlarm(DoorUserControl.DoorAlarm.None);
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
            }
            catch (Exception) { }
        }

        private void OnControllerTimedOut(object sender, AccessControlSocket.TimeOutResponse e)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    var socket = sender as AccessControlSocket;

                    int conId = socket.ControllerID;
                    int conIndex = AccessControlStoredVariables.DoorControllers.FindIndex(x => x.ControllerID == conId);

                    // Only a true state becomes false. A null state, meaning connecting or
                    // unknown, is left as it is, so a timeout during a connection attempt does not
                    // mark the controller down.
                    if (AccessControlStoredVariables.DoorControllers[conIndex].isConnected != null && AccessControlStoredVariables.DoorControllers[conIndex].isConnected != false)
                        AccessControlStoredVariables.DoorControllers[conIndex].isConnected = false;

                    // Clearing the time blanks the controller clock in the grid until the next
                    // heartbeat.
                    AccessControlStoredVariables.DoorControllers[conIndex].ControllerTime = null;
                    try
                    {
                        // Forces a layout pass so the grid reflects the changed record. Any
                        // exception from it is ignored.
                        dgDevices.UpdateLayout();
                    }
                    catch (Exception) { }

                    if (AccessControlStoredVariables.DoorsControl != null)
                    {
                        // Only this controller's active tiles are dimmed to 0.5. Inactive tiles
                        // keep their 0.33 and collapsed state.
                        List<DoorUserControl> sortedDoors = AccessControlStoredVariables.DoorsControl.FindAll(x => x.Controller.ControllerID == conId);

                        if (sortedDoors != null)
                        {
                            foreach (var item in sortedDoors)
                            {
                                if (item.Door.Active)
                                {
                                    // Same role rule as InitialiseDoorControls: only Admin and
                                    // Soltedex keep offline tiles usable.
                                    if (AccessControlStoredVariables.UserLogin == AuthUser.Admin || AccessControlStoredVariables.UserLogin == AuthUser.Soltedex)
                                        item.IsEnabled = true;
                                    else
                                        item.IsEnabled = false;

                                    item.Opacity = 0.5;
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception) { }
        }

        private void OnAlarmEvent(object sender, AlarmEventResponse e)
        {
            try
            {
                Door door = null;
                // Matches the door by controller and door number. With no match, doorId is null,
                // and the record is still buffered with a null DoorID.
                door = AccessControlStoredVariables.Doors.Find(x => x.ControllerID == e.ControllerID && x.DoorNumber == e.DoorNumber);

                var doorId = door?.DoorID;

                // EventsToFollow above zero means more events of this burst are coming. The record
                // is buffered and the loading indicator shown, but nothing is uploaded yet.
                if (e.EventsToFollow > 0)
                {
                    if (!RecentEventsUserControl.Current.IsLoading)
                        RecentEventsUserControl.Current.ShowLoading();

                    if (tempAlarmEvents.ContainsKey(e.ControllerID))
                    {
                        tempAlarmEvents[e.ControllerID].Add(new AlarmEvent
                        {
                            ControllerID = e.ControllerID,
                            DoorID = doorId,

                            EventID = e.EventID,
                            Time = e.Time
                        });
                    }
                    else
                    {
                        try
                        {
                            AlarmEvent alarmEvent = new AlarmEvent
                            {
                                ControllerID = e.ControllerID,
                                DoorID = doorId,

                                EventID = e.EventID,
                                Time = e.Time
                            };

                            List<AlarmEvent> eventList = new List<AlarmEvent>();
                            eventList.Add(alarmEvent);
                            // ContainsKey is checked again before adding, so adding the list never
                            // collides with an existing key.
                            if (tempAlarmEvents.ContainsKey(e.ControllerID))
                                tempAlarmEvents[e.ControllerID].Add(alarmEvent);
                            else
                                tempAlarmEvents?.Add(alarmEvent.ControllerID, eventList);
                        }
                        catch (Exception) { }
                    }
                }
                else
                {
                    // The last event of a burst: the record is appended, the controller's whole
                    // buffer is uploaded, then the list is emptied and its key kept.
                    if (tempAlarmEvents.ContainsKey(e.ControllerID))
                    {
                        tempAlarmEvents[e.ControllerID].Add(new AlarmEvent
                        {
                            ControllerID = e.ControllerID,
                            DoorID = doorId,

                            EventID = e.EventID,
                            Time = e.Time
                        });

                        RecentEventsUserControl.Current.UploadEvents(tempAlarmEvents[e.ControllerID]);
                        tempAlarmEvents[e.ControllerID].Clear();
                    }
                    else
                    {
                        try
                        {
                            AlarmEvent alarmEvent = new AlarmEvent
                            {
                                ControllerID = e.ControllerID,
                                DoorID = doorId,

                                EventID = e.EventID,
                                Time = e.Time
                            };

                            List<AlarmEvent> eventList = new List<AlarmEvent>();
                            eventList.Add(alarmEvent);
                            if (tempAlarmEvents.ContainsKey(e.ControllerID))
                                tempAlarmEvents[e.ControllerID].Add(alarmEvent);
                            else
                                tempAlarmEvents?.Add(alarmEvent.ControllerID, eventList);
                        }
                        catch (Exception) { }

                        RecentEventsUserControl.Current.UploadEvents(tempAlarmEvents[e.ControllerID]);
                        tempAlarmEvents[e.ControllerID].Clear();
                    }

                    // The indicator hides only when every buffered list is empty across elevator,
                    // alarm and swipe. A null list makes Count compare false, which keeps the
                    // indicator showing.
                    if (ElevatorUserControl.Current.tempElevatorEvents.All(x => x.Value?.Count == 0) && tempAlarmEvents.All(x => x.Value?.Count == 0) && tempSwipeEvents.All(x => x.Value?.Count == 0))
                        RecentEventsUserControl.Current.HideLoading();
                }

                // After buffering, specific event IDs change tile alarms. 72 sets Fire on every
                // tile of the controller; 56 sets Alert and 57 sets OpenTooLong on the one
                // matching door.
                if (e.EventID == 72)
                {
                    List<DoorUserControl> sortedDoor = AccessControlStoredVariables.DoorsControl.FindAll(x => x.Controller.ControllerID == e.ControllerID);

                    if (sortedDoor != null)
                    {
                        for (int i = 0; i < sortedDoor.Count; i++)
                        {
                            sortedDoor[i].SetDoorAlarm(DoorUserControl.DoorAlarm.Fire);
                        }
                    }
                }
                else if (e.EventID == 56)
                {
                    DoorUserControl doorFind = AccessControlStoredVariables.DoorsControl.Find(x => x.Door.DoorID == door.DoorID);

                    if (doorFind != null)
                    {
                        doorFind.SetDoorAlarm(DoorUserControl.DoorAlarm.Alert);
                    }
                }
                else if (e.EventID == 57)
                {
                    DoorUserControl doorFind = AccessControlStoredVariables.DoorsControl.Find(x => x.Door.DoorID == door.DoorID);

                    if (doorFind != null)
                    {
                        doorFind.SetDoorAlarm(DoorUserControl.DoorAlarm.OpenTooLong);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure in the handler hides the recent-events loading indicator so it is
                // not left showing.
                RecentEventsUserControl.Current.HideLoading();
            }
        }

        private void OnCardSwipeEvent(object sender, CardSwipeEventResponse e)
        {
            try
            {
                // The generic swipe response is read as a door swipe, which carries the door
                // number used in the lookup.
                DoorCardSwipeEventResponse _event = e as DoorCardSwipeEventResponse;
                Door door = null;
                door = AccessControlStoredVariables.Doors.Find(x => x.ControllerID == _event.ControllerID && x.DoorNumber == _event.DoorNumber);

                var doorId = door?.DoorID;

                // Uses the same burst buffering as OnAlarmEvent. Records are held while
                // EventsToFollow is above zero and uploaded with the final event.
                if (_event.EventsToFollow > 0)
                {
                    if (!RecentEventsUserControl.Current.IsLoading)
                        RecentEventsUserControl.Current.ShowLoading();

                    if (tempSwipeEvents.ContainsKey(_event.ControllerID))
                    {
                        // If the event id is suppressed, but the timezone suppressor is off, then log the events
                        if (!door.SuppressTimezone.HasValue || (door.SuppressTimezone == false || (_event.EventID != EventIDEnum.UnauthorisedAccessTimeZoneError && _event.EventID != EventIDEnum.AuthorisedAccessTimeZoneError && _event.EventID != EventIDEnum.AuthorisedAccessTimeZoneError_SuppressAlarmOutput)))
                        {
                            tempSwipeEvents[_event.ControllerID].Add(new CardSwipeEvent
                            {
                                ControllerID = _event.ControllerID,
                                DoorID = doorId,

                                CardNumber = _event.CardNumber,
                                EventID = (int)_event.EventID,
                                Time = _event.Time
                            });
                        }
                    }
                    else
                    {
                        // If the event id is suppressed, but the timezone suppressor is off, then log the events
                        if (!door.SuppressTimezone.HasValue || (door.SuppressTimezone == false || (_event.EventID != EventIDEnum.UnauthorisedAccessTimeZoneError && _event.EventID != EventIDEnum.AuthorisedAccessTimeZoneError && _event.EventID != EventIDEnum.AuthorisedAccessTimeZoneError_SuppressAlarmOutput)))
                        {
                            try
                            {
                                CardSwipeEvent cardEvent = new CardSwipeEvent
                                {
                                    ControllerID = _event.ControllerID,
                                    DoorID = doorId,

                                    CardNumber = _event.CardNumber,
                                    EventID = (int)_event.EventID,
                                    Time = _event.Time
                                };
                                List<CardSwipeEvent> eventList = new List<CardSwipeEvent>();
                                eventList.Add(cardEvent);
                                if (tempSwipeEvents.ContainsKey(e.ControllerID))
                                    tempSwipeEvents[e.ControllerID].Add(cardEvent);
                                else
                                    tempSwipeEvents?.Add(cardEvent.ControllerID, eventList);
                            }
                            catch (Exception) { }
                        }
                    }
                }
                else
                {
                    if (tempSwipeEvents.ContainsKey(_event.ControllerID))
                    {
                        // If the event id is suppressed, but the timezone suppressor is off, then log the events
                        if (!door.SuppressTimezone.HasValue || (door.SuppressTimezone == false || (_event.EventID != EventIDEnum.UnauthorisedAccessTimeZoneError && _event.EventID != EventIDEnum.AuthorisedAccessTimeZoneError && _event.EventID != EventIDEnum.AuthorisedAccessTimeZoneError_SuppressAlarmOutput)))
                        {
                            tempSwipeEvents[_event.ControllerID].Add(new CardSwipeEvent
                            {
                                ControllerID = _event.ControllerID,
                                DoorID = doorId,

                                CardNumber = _event.CardNumber,
                                EventID = (int)_event.EventID,
                                Time = _event.Time
                            });
                        }

                        // Uploads the whole burst for this controller, then empties the list but
                        // keeps its key for the next burst.
                        RecentEventsUserControl.Current.UploadEvents(tempSwipeEvents[_event.ControllerID]);
                        tempSwipeEvents[_event.ControllerID].Clear();
                    }
                    else
                    {
                        // If the event id is suppressed, but the timezone suppressor is off, then log the events
                        if (!door.SuppressTimezone.HasValue || (door.SuppressTimezone == false || (_event.EventID != EventIDEnum.UnauthorisedAccessTimeZoneError && _event.EventID != EventIDEnum.AuthorisedAccessTimeZoneError && _event.EventID != EventIDEnum.AuthorisedAccessTimeZoneError_SuppressAlarmOutput)))
                        {
                            try
                            {
                                CardSwipeEvent cardEvent = new CardSwipeEvent
                                {
                                    ControllerID = _event.ControllerID,
                                    DoorID = doorId,

                                    CardNumber = _event.CardNumber,
                                    EventID = (int)_event.EventID,
                                    Time = _event.Time
                                };
                                List<CardSwipeEvent> eventList = new List<CardSwipeEvent>();
                                eventList.Add(cardEvent);
                                if (tempSwipeEvents.ContainsKey(e.ControllerID))
                                    tempSwipeEvents[e.ControllerID].Add(cardEvent);
                                else
                                    tempSwipeEvents?.Add(cardEvent.ControllerID, eventList);
                            }
                            catch (Exception) { }
                        }

                        RecentEventsUserControl.Current.UploadEvents(tempSwipeEvents[_event.ControllerID]);
                        tempSwipeEvents[_event.ControllerID].Clear();
                    }

                    // Mirrors the check in OnAlarmEvent: the shared indicator waits until every
                    // buffer in all three dictionaries is empty.
                    if (ElevatorUserControl.Current.tempElevatorEvents.All(x => x.Value?.Count == 0) && tempAlarmEvents.All(x => x.Value?.Count == 0) && tempSwipeEvents.All(x => x.Value?.Count == 0))
                        RecentEventsUserControl.Current.HideLoading();
                }

                // Status changes are applied only on the final event of a burst. An authorised
                // time-zone error sets TimezoneError unless the door suppresses time zones.
                if (e.EventsToFollow == 0 && (_event.EventID == EventIDEnum.AuthorisedAccessTimeZoneError || _event.EventID == EventIDEnum.AuthorisedAccessTimeZoneError_SuppressAlarmOutput))
                {
                    var doorObj = AccessControlStoredVariables.DoorsControl.Find(x => x.Door.DoorID == door.DoorID);
                    if (doorObj != null && !(door.SuppressTimezone.HasValue && door.SuppressTimezone.Value == true))
                        doorObj.SetDoorStatus(DoorUserControl.DoorState.TimezoneError);
                }
                else if (e.EventsToFollow == 0 && _event.EventID == EventIDEnum.UnauthorisedAccessTimeZoneError)
                {
                    DoorUserControl doorFind = AccessControlStoredVariables.DoorsControl.Find(x => x.Door.DoorID == door.DoorID);

                    if (doorFind != null)
                    {
                        doorFind.SetDoorAlarm(DoorUserControl.DoorAlarm.Unauthorised);
                    }
                }
            }
            catch (Exception)
            {
                RecentEventsUserControl.Current.HideLoading();
            }
        }

        private void AccessControlManager_OnDoorChanged(object sender, EventArgs e)
        {
            // Reloads all door records whenever the manager reports a door change, so later
            // lookups by controller and door number stay current.
            AccessControlStoredVariables.Doors = AccessControlManager.ListDoors();

            if (sender != null && sender is Door)
            {
                AccessControlStoredVariables.DoorsControl.Find(x => x.Door.DoorID == ((Door)sender).DoorID);
            }
        }

        private void dgDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a controller clears the area selection and shows only that controller's
            // tiles. The resulting area SelectionChanged does nothing further because its index is
            // -1.
            if (dgDevices.SelectedIndex > -1)
            {
                lbArea.SelectedIndex = -1;
                LoadControllerDevicesByController();
            }
        }

        /// <summary>
        /// With update true, records are fetched again and every isConnected is set to false until
        /// a heartbeat or status event says otherwise. With update false, the existing records are
        /// just rebound.
        /// </summary>
        public void LoadControllers(bool update = false)
        {
            if (update)
            {
                AccessControlStoredVariables.DoorControllers = AccessControlManager.ListControllers();

                if (AccessControlStoredVariables.DoorControllers != null)
                    AccessControlStoredVariables.DoorControllers.ForEach(x => x.isConnected = false);
            }

            // Empties the tile panel. Tiles reappear only when InitialiseDoorControls runs;
            // DoorsControl itself is not cleared here.
            wpDeviceItems.Children.Clear();
            dgDevices.DataContext = AccessControlStoredVariables.DoorControllers;
        }

        public void LoadControllerDevicesByController()
        {
            if (dgDevices.SelectedIndex > -1)
            {
                Controller controller = dgDevices.SelectedItem as Controller;
                // Uses the selected controller's description in the doors header.
                lblDoorsDescription.Content = "Doors - " + controller.Description + " [Controller]";

                foreach (DoorUserControl dc in AccessControlStoredVariables.DoorsControl)
                {
                    // Every tile of the selected controller is made visible, including inactive
                    // ones, which keep opacity 0.33. All other tiles are collapsed.
                    if (controller.ControllerID == dc.Door.ControllerID)
                    {
                        dc.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dc.Visibility = Visibility.Collapsed;
                    }

                    if (dc.Door.Active)
                    {
                        if (controller.isConnected == true)
                            dc.Opacity = 1;
                        else
                            dc.Opacity = 0.5;
                    }
                    else
                        dc.Opacity = 0.33;
                }
            }
        }

        /// <summary>
        /// An areaId of 0 or more shows the area's active tiles and collapses the rest. An areaId
        /// of -1 shows every active tile. Any value below -1 changes nothing. Opacity comes from
        /// the controller record's isConnected: 1 when true, 0.5 when false or null.
        /// </summary>
        public void LoadControllerDevicesByArea(int areaId)
        {
            if (areaId > -1)
            {
                foreach (DoorUserControl dc in AccessControlStoredVariables.DoorsControl)
                {
                    if (areaId == dc.Door.AreaID)
                    {
                        dc.Visibility = Visibility.Visible;
                        if (dc.Door.Active)
                        {
                            // The connection state is looked up in DoorControllers by the tile's
                            // controller ID, so it reflects the latest heartbeat or timeout.
                            bool? connectionState = AccessControlStoredVariables.DoorControllers.Find(c => c.ControllerID == dc.Controller.ControllerID).isConnected;

                            if (connectionState == true)
                                dc.Opacity = 1;
                            else
                                dc.Opacity = 0.5;
                        }
                        else
                        {
                            dc.Visibility = Visibility.Collapsed;
                            dc.Opacity = 0.33;
                        }
                    }
                    else
                        dc.Visibility = Visibility.Collapsed;
                }
            }
            else if (areaId == -1)
            {
                foreach (DoorUserControl dc in AccessControlStoredVariables.DoorsControl)
                {
                    if (dc.Door.Active)
                    {
                        dc.Visibility = Visibility.Visible;
                        bool? connectionState = AccessControlStoredVariables.DoorControllers.Find(c => c.ControllerID == dc.Controller.ControllerID).isConnected;

                        if (connectionState == true)
                            dc.Opacity = 1;
                        else
                            dc.Opacity = 0.5;
                    }
                    else
                    {
                        dc.Visibility = Visibility.Collapsed;
                        dc.Opacity = 0.33;
                    }
                }
            }
        }

        private void ControllerUserControl_OnUpdatedDoor(object sender, EventArgs e)
        {
            // Tiles are rebuilt first, then the active filter is reapplied in this order: the
            // selected area, else the selected controller row, else every door with "All"
            // selected.
            InitialiseDoorControls();
            if (selectedArea != null)
                LoadControllerDevicesByArea(selectedArea.AreaID);
            else if (dgDevices.SelectedIndex > -1)
                LoadControllerDevicesByController();
            else
            {
                LoadControllerDevicesByArea(-1);
                lbArea.SelectedIndex = 0;
            }
        }

        private async void AddController_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The rebuild sequence runs only when the dialog returns true. It reloads records,
            // rebuilds sockets and tiles, and reconnects, in that order.
            if (new ControllerWindow(WindowTypeEnum.Add).ShowDialog() == true)
            {
                LoadControllers(true);
                await InitialiseControllers();
                InitialiseDoorControls();
                await ConnectToControllers();
            }
        }

        private void DataGridRow_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            selectedRow = sender as DataGridRow;
            // Edit and delete are always enabled on open. The items that talk to controllers are
            // enabled only when sockets and controller records both exist.
            menuDelete.IsEnabled = menuEdit.IsEnabled = true;

            if (AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0 &&
                AccessControlStoredVariables.DoorControllers != null && AccessControlStoredVariables.DoorControllers.Count > 0)
            {
                menuCardSync.IsEnabled = menuBrowseTo.IsEnabled = menuSyncTimeDate.IsEnabled = menuRefresh.IsEnabled =
                        menuUploadParametersSingle.IsEnabled = menuUploadParametersAll.IsEnabled = true;
            }
            else
            {
                menuCardSync.IsEnabled = menuBrowseTo.IsEnabled = menuSyncTimeDate.IsEnabled = menuRefresh.IsEnabled =
                        menuUploadParametersSingle.IsEnabled = menuUploadParametersAll.IsEnabled = false;
            }
        }

        private void dgDevices_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            // On close, row-specific items are disabled again. Whole-set items stay enabled as
            // long as sockets and records exist.
            menuDelete.IsEnabled = menuEdit.IsEnabled = menuUploadParametersSingle.IsEnabled = menuCardSync.IsEnabled = false;

            if (AccessControlStoredVariables.DoorControllerSockets == null || AccessControlStoredVariables.DoorControllerSockets.Count == 0 ||
                AccessControlStoredVariables.DoorControllers == null || AccessControlStoredVariables.DoorControllers.Count == 0)
            {
                menuRefresh.IsEnabled = menuBrowseTo.IsEnabled = menuSyncTimeDate.IsEnabled = menuUploadParametersAll.IsEnabled = false;
            }
        }

        private async void EditRow(DataGridRow row)
        {
            try
            {
                // The socket and record are matched by ControllerID, not by index, before being
                // handed to the edit dialog.
                var socket = AccessControlStoredVariables.DoorControllerSockets.FirstOrDefault(c => c.ControllerID == (row.Item as Controller).ControllerID);
                var controller = AccessControlStoredVariables.DoorControllers.FirstOrDefault(c => c.ControllerID == (row.Item as Controller).ControllerID);

                if (new ControllerWindow(WindowTypeEnum.Edit, socket, controller).ShowDialog() == true)
                {
                    LoadControllers(true);
                    await InitialiseControllers();
                    InitialiseDoorControls();
                    await ConnectToControllers();
                }
            }
            catch (Exception e)
            {
                // EditRow is async void, so any exception is caught here and written to the
                // console rather than escaping.
                Console.WriteLine(e.Message);
            }
        }

        private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            selectedRow = sender as DataGridRow;
            EditRow(selectedRow);
        }

        private void EditController_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // EditRow takes the row as an argument, so clearing the field afterwards does not
            // affect the edit.
            EditRow(selectedRow);
            selectedRow = null;
        }

        private async void DeleteController_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            bool? message = await AccessControlMain.Current.ShowDialogMessageBox("Delete Controller", "Are you sure that you want to remove this controller from the list?", MessageBoxButton.YesNo);

            // Only a Yes answer deletes. The reload, rebuild and reconnect below run whichever
            // button was pressed.
            if (message == true)
                AccessControlManager.DeleteController((selectedRow.Item as Controller).ControllerID);

            LoadControllers(true);
            await InitialiseControllers();
            InitialiseDoorControls();
            await ConnectToControllers();
        }

        public void LoadAreas()
        {
            AccessControlStoredVariables.Areas = AccessControlManager.ListAreas();
            lbArea.Items.Clear();
            // The "All" item has no Tag, so selecting it leaves selectedArea null. It always sits
            // at index 0, which is why SelectedIndex > 0 means a real area.
            ListBoxItem all = new ListBoxItem()
            {
                Content = "All",
                Foreground = (SolidColorBrush)TryFindResource("Soltedex White"),
                Style = TryFindResource("SoltedexListBoxItemStyleDefault") as Style,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Height = 40
            };
            all.Selected += Lbi_Selected;
            lbArea.Items.Add(all);

            // With no areas, the list holds only the "All" item.
            if (AccessControlStoredVariables.Areas.Count > 0)
            {
                for (int i = 0; i < AccessControlStoredVariables.Areas.Count; i++)
                {
                    // Each area item carries its Area in Tag, which lbArea_SelectionChanged reads
                    // back. Hit testing is off on the inner TextBlock so clicks land on the
                    // ListBoxItem.
                    ListBoxItem item = new ListBoxItem()
                    {
                        Tag = AccessControlStoredVariables.Areas[i],
                        Content = new TextBlock()
                        {
                            Text = AccessControlStoredVariables.Areas[i].Description,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(5),
                            TextAlignment = TextAlignment.Center,
                            IsHitTestVisible = false
                        },
                        Foreground = (SolidColorBrush)TryFindResource("Soltedex White"),
                        Style = TryFindResource("SoltedexListBoxItemStyleDefault") as Style,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        Height = 40
                    };
                    item.Selected += Lbi_Selected;
                    lbArea.Items.Add(item);
                }
            }
        }

        private void Lbi_Selected(object sender, RoutedEventArgs e)
        {

        }

        private void lbArea_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // For the User role the area menu is suppressed entirely. Other roles may edit or
            // delete only a real area, never "All".
            if (AccessControlStoredVariables.UserLogin == AuthUser.User)
                e.Handled = true;
            else
                menuEditArea.IsEnabled = menuDeleteArea.IsEnabled = lbArea.SelectedIndex > 0;
        }

        private void lbArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                txtSearchController.SearchText = string.Empty;
                txtSearchDoors.SearchText = string.Empty;

                // Every item's background is reset to the resource brush on each selection change.
                for (int i = 0; i < lbArea.Items.Count; i++)
                    (lbArea.Items[i] as ListBoxItem).Background = (SolidColorBrush)TryFindResource("Soltedex Red");

                if (lbArea.SelectedIndex > -1)
                {
                    // Clears the controller row selection so the doors panel is filtered by area
                    // alone. The grid's SelectionChanged then does nothing because its index is
                    // -1.
                    dgDevices.SelectedIndex = -1;
                    // For "All" the Tag is null, so the else branch shows every active tile.
                    selectedArea = (lbArea.SelectedItem as ListBoxItem).Tag as Area;

                    if (selectedArea != null)
                    {
                        lblDoorsDescription.Content = "Doors - " + selectedArea.Description + " [Area]";
                        LoadControllerDevicesByArea(selectedArea.AreaID);
                    }
                    else if (lbArea.SelectedIndex == 0)
                    {
                        lblDoorsDescription.Content = "Doors - All Doors [Area]";
                        LoadControllerDevicesByArea(-1);
                    }
                }
            }
            catch { }
        }

        private void AddArea_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Areas are reloaded only when the add dialog returns true.
            if (new AreaWindow(WindowTypeEnum.Add).ShowDialog() == true)
                LoadAreas();
        }

        private void EditArea_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Edit needs both a stored area and a real area index, so "All" can never be edited.
            if (selectedArea != null && lbArea.SelectedIndex > 0 && new AreaWindow(WindowTypeEnum.Edit, selectedArea).ShowDialog() == true)
                LoadAreas();
        }

        private async void DeleteArea_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (selectedArea != null && lbArea.SelectedIndex > 0)
            {
                bool? message = await AccessControlMain.Current.ShowDialogMessageBox("Delete Area", "Are you sure you want to delete the area '" + selectedArea.Description + "'? Doing so may affect doors linked to this area.", MessageBoxButton.YesNo);

                // The list is reloaded only if the user confirms and the manager reports the
                // delete succeeded.
                if (message == true)
                    if (AccessControlManager.DeleteArea(selectedArea))
                        LoadAreas();
            }
        }

        private void wpDeviceItems_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Bulk door commands are offered only while the panel holds at least one tile.
            if (wpDeviceItems.Children.Count > 0)
            {
                menuOpenDoorsForArea.IsEnabled = menuCloseDoorsForArea.IsEnabled = menuKeepDoorsOpenForArea.IsEnabled = menuLockDoorsForArea.IsEnabled = menuUnlockDoorsForArea.IsEnabled = true;
            }
            else
                menuOpenDoorsForArea.IsEnabled = menuCloseDoorsForArea.IsEnabled = menuKeepDoorsOpenForArea.IsEnabled = menuLockDoorsForArea.IsEnabled = menuUnlockDoorsForArea.IsEnabled = false;
        }

        /// <summary>
        /// Opens every visible, active tile in turn on a worker thread, reading each tile's
        /// visibility on its dispatcher. Each command waits 100 ms first for OrB2004 controllers
        /// (type byte 0x02) and 50 ms for others, so commands are spaced out per controller type.
        /// The same pattern is used by the close, keep-open, lock and unlock handlers below.
        /// </summary>
        private async void menuOpenDoorsForArea_Click(object sender, RoutedEventArgs e)
        {
            if (wpDeviceItems.Children.Count > 0)
            {
                await Task.Run(async () =>
                {
                    for (int i = 0; i < AccessControlStoredVariables.DoorsControl.Count; i++)
                    {
                        // The loop runs on a worker thread, so visibility is read through the
                        // tile's dispatcher. The Door's Active flag is read directly.
                        if (AccessControlStoredVariables.DoorsControl[i].Dispatcher.Invoke(() => AccessControlStoredVariables.DoorsControl[i].Visibility) == Visibility.Visible && AccessControlStoredVariables.DoorsControl[i].Door.Active)
                        {
                            if (AccessControlStoredVariables.DoorsControl[i].Controller.ControllerType == 0x02)
                                await Task.Delay(100);
                            else
                                await Task.Delay(50);

                            // Each command is awaited before the next tile, so commands go out one
                            // after another rather than all at once.
                            await AccessControlStoredVariables.DoorsControl[i].OpenDoor();
                        }
                    }
                });
            }
        }

        private async void menuCloseDoorsForArea_Click(object sender, RoutedEventArgs e)
        {
            if (wpDeviceItems.Children.Count > 0)
            {
                await Task.Run(async () =>
                {
                    for (int i = 0; i < AccessControlStoredVariables.DoorsControl.Count; i++)
                    {
                        if (AccessControlStoredVariables.DoorsControl[i].Dispatcher.Invoke(() => AccessControlStoredVariables.DoorsControl[i].Visibility) == Visibility.Visible && AccessControlStoredVariables.DoorsControl[i].Door.Active)
                        {
                            if (AccessControlStoredVariables.DoorsControl[i].Controller.ControllerType == 0x02)
                                await Task.Delay(100);
                            else
                                await Task.Delay(50);

                            await AccessControlStoredVariables.DoorsControl[i].CloseDoor();
                        }
                    }
                });
            }
        }

        private async void menuKeepDoorsOpenForArea_Click(object sender, RoutedEventArgs e)
        {
            if (wpDeviceItems.Children.Count > 0)
            {
                await Task.Run(async () =>
                {
                    for (int i = 0; i < AccessControlStoredVariables.DoorsControl.Count; i++)
                    {
                        if (AccessControlStoredVariables.DoorsControl[i].Dispatcher.Invoke(() => AccessControlStoredVariables.DoorsControl[i].Visibility) == Visibility.Visible && AccessControlStoredVariables.DoorsControl[i].Door.Active)
                        {
                            if (AccessControlStoredVariables.DoorsControl[i].Controller.ControllerType == 0x02)
                                await Task.Delay(100);
                            else
                                await Task.Delay(50);

                            await AccessControlStoredVariables.DoorsControl[i].LeaveDoorOpen();
                        }
                    }
                });
            }
        }

        private async void menuLockDoorsForArea_Click(object sender, RoutedEventArgs e)
        {
            if (wpDeviceItems.Children.Count > 0)
            {
                await Task.Run(async () =>
                {
                    for (int i = 0; i < AccessControlStoredVariables.DoorsControl.Count; i++)
                    {
                        if (AccessControlStoredVariables.DoorsControl[i].Dispatcher.Invoke(() => AccessControlStoredVariables.DoorsControl[i].Visibility) == Visibility.Visible && AccessControlStoredVariables.DoorsControl[i].Door.Active)
                        {
                            if (AccessControlStoredVariables.DoorsControl[i].Controller.ControllerType == 0x02)
                                await Task.Delay(100);
                            else
                                await Task.Delay(50);

                            await AccessControlStoredVariables.DoorsControl[i].LockDoor();
                        }
                    }
                });
            }
        }

        private async void menuUnlockDoorsForArea_Click(object sender, RoutedEventArgs e)
        {
            if (wpDeviceItems.Children.Count > 0)
            {
                await Task.Run(async () =>
                {
                    for (int i = 0; i < AccessControlStoredVariables.DoorsControl.Count; i++)
                    {
                        if (AccessControlStoredVariables.DoorsControl[i].Dispatcher.Invoke(() => AccessControlStoredVariables.DoorsControl[i].Visibility) == Visibility.Visible && AccessControlStoredVariables.DoorsControl[i].Door.Active)
                        {
                            if (AccessControlStoredVariables.DoorsControl[i].Controller.ControllerType == 0x02)
                                await Task.Delay(100);
                            else
                                await Task.Delay(50);

                            await AccessControlStoredVariables.DoorsControl[i].UnlockDoor();
                        }
                    }
                });
            }
        }

        private async void menuFireAlarmOn_Click(object sender, RoutedEventArgs e)
        {
            if (AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0)
            {
                for (int i = 0; i < AccessControlStoredVariables.DoorControllerSockets.Count; i++)
                {
                    if (AccessControlStoredVariables.DoorControllerSockets[i].IsConnected)
                        await AccessControlStoredVariables.DoorControllerSockets[i].SendInstructionWithResponse(AlarmControl.SetFireAlarm(true));
                }
            }
        }

        private async void menuFireAlarmOff_Click(object sender, RoutedEventArgs e)
        {
            if (AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0)
            {
                for (int i = 0; i < AccessControlStoredVariables.DoorControllerSockets.Count; i++)
                {
                    if (AccessControlStoredVariables.DoorControllerSockets[i].IsConnected)
                    {
                        var response = await AccessControlStoredVariables.DoorControllerSockets[i].SendInstructionWithResponse(AlarmControl.SetFireAlarm(false));
                        // Tile alarms are cleared only when a response exists and its first data
                        // byte equals 0x06. A controller that gives any other reply keeps its
                        // tiles' alarms.
                        if (response.Response != null && response.Response.Data[0] == 0x06)
                        {
                            // FindAll runs the lambda at once, so the captured loop index still
                            // names this socket.
                            List<DoorUserControl> sortedDoors = AccessControlStoredVariables.DoorsControl.FindAll(x => x.Controller.ControllerID == AccessControlStoredVariables.DoorControllerSockets[i].ControllerID);

                            foreach (DoorUserControl item in sortedDoors)
                            {
                                item.SetDoorAlarm(DoorUserControl.DoorAlarm.None);
                            }
                        }
                    }
                }
            }
        }

        private async void menuAlarmOn_Click(object sender, RoutedEventArgs e)
        {
            if (AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0)
            {
                for (int i = 0; i < AccessControlStoredVariables.DoorControllerSockets.Count; i++)
                {
                    if (AccessControlStoredVariables.DoorControllerSockets[i].IsConnected)
                        await AccessControlStoredVariables.DoorControllerSockets[i].SendInstructionWithResponse(AlarmControl.SetAlarm(true));
                }
            }
        }

        private async void menuAlarmOff_Click(object sender, RoutedEventArgs e)
        {
            if (AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0)
            {
                for (int i = 0; i < AccessControlStoredVariables.DoorControllerSockets.Count; i++)
                {
                    if (AccessControlStoredVariables.DoorControllerSockets[i].IsConnected)
                        await AccessControlStoredVariables.DoorControllerSockets[i].SendInstructionWithResponse(AlarmControl.SetAlarm(false));
                }
            }
        }

        private void menuUploadParameters_All_Click(object sender, RoutedEventArgs e)
        {
            UploadAllParameters();
        }
        /// <summary>
        /// Writes controller parameters, then per-door parameters and time zones, for every
        /// enabled, connected controller. The window is disabled and IsSyncing is set for the whole
        /// run. A controller that fails is skipped and named at the end; the UI is always re-enabled.
        /// </summary>
        private async void UploadAllParameters()
        {
            List<string> failedControllers = new List<string>();
            AccessControlStoredVariables.IsSyncing = true;
            AccessControlMain.Current.ShowLoading("Uploading parameters to controllers, this may take a few minutes...");
            AccessControlMain.Current.IsEnabled = false;

            try
            {
                // Nothing is uploaded unless both lists are non-empty and equal in length. The
                // window is still re-enabled and the flags reset at the end.
                if (AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0 &&
                    AccessControlStoredVariables.DoorControllers != null && AccessControlStoredVariables.DoorControllers.Count > 0 &&
                    AccessControlStoredVariables.DoorControllerSockets.Count == AccessControlStoredVariables.DoorControllers.Count)
                {
                    for (int c = 0; c < AccessControlStoredVariables.DoorControllerSockets.Count; c++)
                    {
                        try
                        {
                        // Controllers that are disconnected, unknown or disabled are skipped
                        // without being listed as failed.
                        if (AccessControlStoredVariables.DoorControllers[c].isConnected == true && AccessControlStoredVariables.DoorControllers[c].Enabled)
                        {
                            var doors = AccessControlManager.ListDoorsByController(AccessControlStoredVariables.DoorControllerSockets[c].ControllerID);

                            AccessControlMain.Current.ShowLoading("Uploading parameters to controller, writing parameters");
                            // The .Value reads need these nullable settings filled in; a null
                            // throws, and that controller is skipped and named at the end.
                            await AccessControlStoredVariables.DoorControllerSockets[c].SendInstructionWithResponse
                            (Instruction.Settings.SetDoorControllerParameter((short)AccessControlStoredVariables.DoorControllers[c].FireTime.Value,
                                                             (short)AccessControlStoredVariables.DoorControllers[c].AlarmTime.Value,
                                                             (byte)AccessControlStoredVariables.DoorControllers[c].InterlockingDoors.Value,
                                                             AccessControlStoredVariables.DoorControllers[c].Duress.Value));

                            // Door d is written only when doors[d].DoorNumber equals d + 1, so the
                            // door list must be ordered from door 1. With NumberOfDoors 4 and
                            // doors 1, 2 and 4, the third slot is skipped and d = 3 indexes past
                            // the list end. That throws, and the controller is reported as failed.
                            for (int d = 0; d < AccessControlStoredVariables.DoorControllers[c].NumberOfDoors; d++)
                            {
                                AccessControlMain.Current.ShowLoading("Uploading parameters to controller, writing door parameters");
                                if (doors[d].DoorNumber == d + 1)
                                {
                                    await AccessControlStoredVariables.DoorControllerSockets[c].SendInstructionWithResponse
                                    (Instruction.Settings.SetDoorParameter((byte)doors[d].DoorNumber,
                                                           (short)doors[d].OpenTime.Value,
                                                           (byte)doors[d].OutTime.Value,
                                                           doors[d].AlarmIfOpen.Value,
                                                           doors[d].DoubleDirection.Value,
                                                           doors[d].AlarmOutputDoor.Value,
                                                           doors[d].AlarmOutputIfDoorOpenTooLong.Value,
                                                           doors[d].AlarmOutputInvalidCard.Value,
                                                           doors[d].AlarmOutputInvalidTime.Value,
                                                           (short)doors[d].AlarmTime.Value));

                                    // Each door's time zones are written right after its
                                    // parameters, over the same socket.
                                    await UploadTimeZoneParameters(AccessControlStoredVariables.DoorControllerSockets[c], doors[d]);
                                }
                            }

                            // A two-second pause separates controllers.
                            await Task.Delay(2000);
                        }
                        }
                        catch (Exception)
                        {
                            // The failure is recorded by description, and the loop goes on to the
                            // next controller.
                            failedControllers.Add(AccessControlStoredVariables.DoorControllers[c].Description);
                        }
                    }
                }
            }
            catch { }

            // These steps run after every path, including caught failures, so the window is always
            // usable again.
            AccessControlMain.Current.IsEnabled = true;
            AccessControlMain.Current.HideLoading();
            AccessControlStoredVariables.IsSyncing = false;
            if (failedControllers.Count > 0)
                AccessControlMain.Current.ShowMessageBox("Upload Parameters", "The parameters could not be written to:\r\n" + string.Join("\r\n", failedControllers));
        }

        internal async void SyncTimeDate(bool showloading = true)
        {
            // With showloading false, the overlay is not shown and the window is not disabled.
            // Both are still re-enabled and hidden at the end.
            if (showloading)
            {
                AccessControlMain.Current.ShowLoading("Syncing Time & Date");
                AccessControlMain.Current.IsEnabled = false;
            }

            try
            {
                if (AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0 &&
                    AccessControlStoredVariables.DoorControllers != null && AccessControlStoredVariables.DoorControllers.Count > 0 &&
                    AccessControlStoredVariables.DoorControllerSockets.Count == AccessControlStoredVariables.DoorControllers.Count)
                {
                    for (int i = 0; i < AccessControlStoredVariables.DoorControllerSockets.Count; i++)
                    {
                        if (AccessControlStoredVariables.DoorControllers[i].isConnected == true && AccessControlStoredVariables.DoorControllers[i].Enabled)
                        {
                            // Only enabled controllers currently marked connected get the time
                            // sync, one at a time in list order.
                            await AccessControlStoredVariables.DoorControllerSockets[i].SendInstructionWithResponse(Instruction.Settings.SyncTime());
                        }
                    }
                }
            }
            catch { }

            AccessControlMain.Current.IsEnabled = true;
            AccessControlMain.Current.HideLoading();
        }

        private void menuUploadParameters_Click(object sender, RoutedEventArgs e)
        {
            UploadParameters();
        }
        /// <summary>
        /// Single-controller form of UploadAllParameters for the remembered row. The stored index
        /// is reused on DoorControllerSockets, relying on the two lists being aligned.
        /// </summary>
        private async void UploadParameters()
        {
            bool failed = false;
            AccessControlStoredVariables.IsSyncing = true;
            AccessControlMain.Current.ShowLoading("Uploading parameters to controller, this may take a few minutes...");
            AccessControlMain.Current.IsEnabled = false;

            try
            {
                // The index of the selected row's record is reused on the socket list. A row whose
                // ID is not found gives -1, and the indexer then throws, which reports a failure.
                int sortControllerIndex = AccessControlStoredVariables.DoorControllers.FindIndex(x => x.ControllerID == (selectedRow.Item as Controller).ControllerID);

                if (AccessControlStoredVariables.DoorControllers[sortControllerIndex].isConnected == true && AccessControlStoredVariables.DoorControllers[sortControllerIndex].Enabled)
                {
                    var doors = AccessControlManager.ListDoorsByController(AccessControlStoredVariables.DoorControllerSockets[sortControllerIndex].ControllerID);

                    AccessControlMain.Current.ShowLoading("Uploading parameters to controller, writing parameters");
                    await AccessControlStoredVariables.DoorControllerSockets[sortControllerIndex].SendInstructionWithResponse
                    (Instruction.Settings.SetDoorControllerParameter((short)AccessControlStoredVariables.DoorControllers[sortControllerIndex].FireTime.Value,
                                                     (short)AccessControlStoredVariables.DoorControllers[sortControllerIndex].AlarmTime.Value,
                                                     (byte)AccessControlStoredVariables.DoorControllers[sortControllerIndex].InterlockingDoors.Value,
                                                     AccessControlStoredVariables.DoorControllers[sortControllerIndex].Duress.Value));

                    for (int i = 0; i < AccessControlStoredVariables.DoorControllers[sortControllerIndex].NumberOfDoors; i++)
                    {
                        AccessControlMain.Current.ShowLoading("Uploading parameters to controller, writing door parameters");
                        // Uses the same door-number check as UploadAllParameters: slot i is
                        // written only when its door is number i + 1.
                        if (doors[i].DoorNumber == i + 1)
                        {
                            await AccessControlStoredVariables.DoorControllerSockets[sortControllerIndex].SendInstructionWithResponse
                            (Instruction.Settings.SetDoorParameter((byte)doors[i].DoorNumber,
                                                   (short)doors[i].OpenTime.Value,
                                                   (byte)doors[i].OutTime.Value,
                                                   doors[i].AlarmIfOpen.Value,
                                                   doors[i].DoubleDirection.Value,
                                                   doors[i].AlarmOutputDoor.Value,
                                                   doors[i].AlarmOutputIfDoorOpenTooLong.Value,
                                                   doors[i].AlarmOutputInvalidCard.Value,
                                                   doors[i].AlarmOutputInvalidTime.Value,
                                                   (short)doors[i].AlarmTime.Value));

                            await UploadTimeZoneParameters(AccessControlStoredVariables.DoorControllerSockets[sortControllerIndex], doors[i]);
                        }
                    }
                }
            }
            catch (Exception)
            {
                failed = true;
            }

            AccessControlMain.Current.IsEnabled = true;
            AccessControlMain.Current.HideLoading();
            AccessControlStoredVariables.IsSyncing = false;
            if (failed)
                AccessControlMain.Current.ShowMessageBox("Upload Parameters", "The parameters could not be written to the controller.");
        }

        /// <summary>
        /// Replaces a door's schedule on the controller. The door's schedules are deleted first,
        /// then every enabled zone is added, so disabled zones end up absent on the device.
        /// </summary>
        public async Task UploadTimeZoneParameters(AccessControlSocket _controller, Door _door)
        {
            AccessControlMain.Current.ShowLoading("Uploading parameters to controller, writing door time-zones");
            var zones = AccessControlManager.ListTimeZonesByDoor(_door.DoorID);

            await _controller.SendInstructionWithResponse(ScheduleControl.DeleteAccessScheduleByDoor((byte)_door.DoorNumber));

            for (int i = 0; i < zones.Count; i++)
            {
                if (zones[i].Enabled)
                {
                    // Bits 0x02 to 0x40 of SelectedDays are passed in order as the first six day
                    // flags, 0x01 as the seventh and 0x80 as the eighth. ValidDate is passed with
                    // its time part dropped.
                    await _controller.SendInstructionWithResponse(ScheduleControl.AddAccessScheduleByDoor((byte)_door.DoorNumber,
                                                                                                                  (byte)zones[i].TimeZoneIndex,
                                                                                                                  zones[i].StartTime,
                                                                                                                  zones[i].EndTime,
                                                                                                                  (zones[i].SelectedDays & 0x02) == 0x02,
                                                                                                                  (zones[i].SelectedDays & 0x04) == 0x04,
                                                                                                                  (zones[i].SelectedDays & 0x08) == 0x08,
                                                                                                                  (zones[i].SelectedDays & 0x10) == 0x10,
                                                                                                                  (zones[i].SelectedDays & 0x20) == 0x20,
                                                                                                                  (zones[i].SelectedDays & 0x40) == 0x40,
                                                                                                                  (zones[i].SelectedDays & 0x01) == 0x01,
                                                                                                                  (zones[i].SelectedDays & 0x80) == 0x80,
                                                                                                                  (VerificationMode)zones[i].VerificationMode,
                                                                                                                  zones[i].AntiPassBack,
                                                                                                                  zones[i].ValidDate.Date));

                    // A 100 ms pause follows each added zone.
                    await Task.Delay(100);
                }
            }
        }

        /// <summary>
        /// Disconnects every connected socket and clears its controller's time. Despite the name,
        /// sockets are not disposed and handlers stay attached.
        /// </summary>
        public async Task Dispose()
        {
            try
            {
                if (AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0)
                {
                    for (int i = 0; i < AccessControlStoredVariables.DoorControllerSockets.Count; i++)
                    {
                        if (AccessControlStoredVariables.DoorControllerSockets[i] != null && AccessControlStoredVariables.DoorControllerSockets[i].IsConnected)
                        {
                            // Each disconnect runs on the pool and is awaited before the loop
                            // moves on, so the captured index still names the right entry.
                            await Task.Run(() =>
                            {
                                AccessControlStoredVariables.DoorControllers[i].ControllerTime = null;
                                AccessControlStoredVariables.DoorControllerSockets[i].Disconnect();
                            });
                        }
                    }
                }
            }
            catch { }
        }

        private async void menuRefreshControllers_Click(object sender, RoutedEventArgs e)
        {
            // A manual refresh clears the syncing flag before rebuilding.
            if (AccessControlStoredVariables.IsSyncing == true)
                AccessControlStoredVariables.IsSyncing = false;

            await RefreshControllers();
        }
        public async Task RefreshControllers()
        {
            if (isRefreshingDoorControllers)
                return;

            isRefreshingDoorControllers = true;

            // Existing records are reused without a reload. Their isConnected values are then set
            // by the socket events after ConnectToControllers.
            LoadControllers();
            await InitialiseControllers();
            InitialiseDoorControls();
            await ConnectToControllers();

            isRefreshingDoorControllers = false;
        }

        public void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The area list's maximum height is the control height minus the stored dock size. For
            // example, 900 minus 300 gives 600. A result of zero or less leaves the old limit in
            // place.
            double height = (this.ActualHeight - AccessControlStoredVariables.MaxDockSize);
            if (height > 0)
                lbArea.MaxHeight = height;
        }

        private void menuSyncTimeDate_Click(object sender, RoutedEventArgs e)
        {
            SyncTimeDate();
        }

        private void menuBrowseUrl_Click(object sender, RoutedEventArgs e)
        {
            // Builds an http address from the controller's IP and passes it to Process.Start,
            // which opens it with the system's default handler.
            Process.Start("http://" + (selectedRow.Item as Controller).IpAddress);
        }
        private async void menuReset_Click(object sender, RoutedEventArgs e)
        {
            bool? message = await AccessControlMain.Current.ShowDialogMessageBox("Reset Controller", "Are you sure you want to reset this controller? WARNING! Doing so will remove any stored values from the device.", MessageBoxButton.YesNo);

            if (message == true)
            {
                // As in UploadParameters, the record index is reused on the socket list. The
                // command is sent only when the controller is marked connected.
                int sortControllerIndex = AccessControlStoredVariables.DoorControllers.FindIndex(x => x.ControllerID == (selectedRow.Item as Controller).ControllerID);

                if (AccessControlStoredVariables.DoorControllers[sortControllerIndex].isConnected == true)
                    await AccessControlStoredVariables.DoorControllerSockets[sortControllerIndex].SendInstructionWithResponse(Maintenance.Reset());
            }
        }

        private async void menuRestart_Click(object sender, RoutedEventArgs e)
        {
            bool? message = await AccessControlMain.Current.ShowDialogMessageBox("Restart Controller", "Are you sure you want to restart this controller? WARNING! The controller will restart and be offline for a few minutes.", MessageBoxButton.YesNo);

            if (message == true)
            {
                // Restart follows the same pattern as reset: the user must confirm, and the
                // controller must be marked connected.
                int sortControllerIndex = AccessControlStoredVariables.DoorControllers.FindIndex(x => x.ControllerID == (selectedRow.Item as Controller).ControllerID);

                if (AccessControlStoredVariables.DoorControllers[sortControllerIndex].isConnected == true)
                    await AccessControlStoredVariables.DoorControllerSockets[sortControllerIndex].SendInstructionWithResponse(Maintenance.Restart());
            }
        }

        private void DockPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void TxtSearchDoors_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Plain TextChanged passes the raw text. The SearchTextChanged handlers below pass it
            // trimmed.
            ApplyDoorFilter((sender as TextBox).Text);
        }
        private void TxtSearchController_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyControllerFilter((sender as TextBox).Text);
        }

        private void TxtSearchDoors_SearchTextChanged(object sender, string e)
        {
            ApplyDoorFilter(e.Trim());
        }
        private void TxtSearchController_SearchTextChanged(object sender, string e)
        {
            ApplyControllerFilter(e.Trim());
        }

        public void ApplyDoorFilter(string searchDoor)
        {
            // An empty search with a real area selected returns early and keeps the area filter.
            // Any other call first switches the list to "All" and then filters.
            if (string.IsNullOrEmpty(searchDoor))
                if (lbArea.SelectedIndex > 0)
                    return;

            lbArea.SelectedIndex = 0;
            string searchStr = searchDoor.Trim().ToLower();

            // "*" makes every tile visible, including inactive ones.
            if (searchStr != "*")
            {
                // The search is split on spaces, and a tile stays visible when its description
                // contains any word, ignoring case. "main rear" would show both "Main Entrance"
                // and "Rear Gate".
                string[] searchArr = searchDoor.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (searchArr != null && searchArr.Length > 0)
                {
                    foreach (UserControl item in wpDeviceItems.Children)
                    {
                        DoorUserControl currentItemControl = item as DoorUserControl;

                        if (searchArr.FirstOrDefault(s => currentItemControl.Door.Description.Trim().ToLower().Contains(s.ToLower())) != null)
                            item.Visibility = Visibility.Visible;
                        else
                            item.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // Reached when the search has no words. An empty string is contained in every
                    // description, so all tiles are shown.
                    foreach (UserControl item in wpDeviceItems.Children)
                    {
                        DoorUserControl currentItemControl = item as DoorUserControl;

                        if (currentItemControl.Door.Description.Trim().ToLower().Contains(searchStr))
                            item.Visibility = Visibility.Visible;
                        else
                            item.Visibility = Visibility.Collapsed;
                    }
                }
            }
            else
            {
                foreach (UserControl item in wpDeviceItems.Children)
                    item.Visibility = Visibility.Visible;
            }
        }
        public void ApplyControllerFilter(string searchController)
        {
            // Filtering runs on the grid's default collection view, so it stacks with any sort set
            // by SearchResults_Sorting.
            ICollectionView itemSourceList = CollectionViewSource.GetDefaultView(dgDevices.ItemsSource);

            if (itemSourceList != null)
            {
                // With one or more words, a controller matches when its description contains any
                // of them, ignoring case.
                string[] searchArr = searchController.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                itemSourceList.Filter = delegate (object e)
                {
                    Controller contr = e as Controller;

                    if (searchArr != null && searchArr.Length > 0)
                    {
                        if (searchArr.FirstOrDefault(s => contr.Description.Trim().ToLower().Contains(s.ToLower())) != null)
                            return true;
                        else
                            return false;
                    }
                    else
                    {
                        // With no words, for example an empty search, the filter falls back to the
                        // whole string. A description or IpAddress containing "" matches, so every
                        // row shows.
                        if (contr.Description.Trim().ToLower().Contains(searchController.Trim().ToLower()))
                            return true;
                        else if (contr.IpAddress.Contains(searchController))
                            return true;
                        else
                            return false;
                    }
                };
            }
        }

        private void menuCardSync_Click(object sender, RoutedEventArgs e)
        {
            // The selected row's socket is found by ControllerID and passed as the only sync
            // target. The second list is passed empty.
            var socket = AccessControlStoredVariables.DoorControllerSockets.FirstOrDefault(c => c.ControllerID == (selectedRow.Item as Controller).ControllerID);
            CardAccessUserControl.Current.SyncCardsToPickedControllers(new List<AccessControlSocket>() { socket }, new List<AccessControlSocket>());
        }

        private void ExpDoors_Collapsed(object sender, RoutedEventArgs e)
        {
            // The null check guards against the named element not yet being assigned when the
            // expander event fires.
            if (txtSearchDoors != null)
                txtSearchDoors.Visibility = Visibility.Hidden;

            ResizeGrid();
        }

        private void ExpDoors_Expanded(object sender, RoutedEventArgs e)
        {
            if (txtSearchDoors != null)
                txtSearchDoors.Visibility = Visibility.Visible;

            ResizeGrid();
        }
        private void ExpControllers_Collapsed(object sender, RoutedEventArgs e)
        {
            if (txtSearchController != null)
                txtSearchController.Visibility = Visibility.Hidden;

            ResizeGrid();
        }
        private void ExpControllers_Expanded(object sender, RoutedEventArgs e)
        {
            if (txtSearchController != null)
                txtSearchController.Visibility = Visibility.Visible;

            ResizeGrid();
        }

        /// <summary>
        /// Sizes the two grid rows from the expander states. Both open splits the space evenly.
        /// When only one is open, it takes the remaining space and the other row sizes to its
        /// content. When both are closed, only the doors expander is realigned and the row heights
        /// stay as they were.
        /// </summary>
        private void ResizeGrid()
        {
            if (expDoors != null && expControllers != null)
            {
                if (expDoors.IsExpanded && expControllers.IsExpanded)
                {
                    rdTop.Height = new GridLength(1, GridUnitType.Star);
                    rdBottom.Height = new GridLength(1, GridUnitType.Star);
                }
                else if (!expDoors.IsExpanded && expControllers.IsExpanded)
                {
                    rdTop.Height = new GridLength(1, GridUnitType.Star);
                    rdBottom.Height = GridLength.Auto;
                }
                else if (expDoors.IsExpanded && !expControllers.IsExpanded)
                {
                    expDoors.VerticalAlignment = VerticalAlignment.Top;
                    rdTop.Height = GridLength.Auto;
                    rdBottom.Height = new GridLength(1, GridUnitType.Star);
                }
                else if (!expDoors.IsExpanded && !expControllers.IsExpanded)
                {
                    expDoors.VerticalAlignment = VerticalAlignment.Bottom;
                }
            }
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Both uniform grids track the container width minus a 50-unit margin.
            uniGridDoors.Width = uniGridControllers.Width = (sender as Grid).ActualWidth - 50;
        }

        /// <summary>
        /// Orders Controller rows by the string that IpAddressSortHelper builds from each address,
        /// instead of the raw address text.
        /// </summary>
        public class IpAddressResultSort : IComparer
        {
            readonly ListSortDirection _direction;
            readonly string _sortMember;

            public IpAddressResultSort(ListSortDirection direction, string sortMember)
            {
                _direction = direction;
                _sortMember = sortMember;
            }

            public int Compare(object x, object y)
            {
                var first = string.Empty;
                var second = string.Empty;

                // For any sort member other than IpAddress, both strings stay empty and Compare
                // returns 0, which leaves the order unchanged.
                if (_sortMember == "IpAddress")
                {
                    first = IpAddressSortHelper.ToLongIpAddressString((x as Controller).IpAddress);
                    second = IpAddressSortHelper.ToLongIpAddressString((y as Controller).IpAddress);
                }

                // Descending order swaps the operands instead of negating the result.
                return _direction == ListSortDirection.Ascending ? first.CompareTo(second) : second.CompareTo(first);
            }
        }
    }
}
