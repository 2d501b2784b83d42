/*
 * Runs the elevator controller panel: it loads lift controller records from the database into the
 * shared AccessControlStoredVariables lists, builds one AccessControlSocket per record in the same
 * order, subscribes to each socket's heartbeat, card swipe, timeout and connection events, and
 * then connects them one after another. Many methods pair ElevatorControllers[i] with
 * ElevatorControllerSockets[i], so both lists must keep the same order and count. Heartbeats and
 * timeouts update the connection state, the controller time and the floor tiles held in
 * listFloors. Card swipe events are buffered per controller until the last one of a batch arrives,
 * and then they are uploaded to the recent events view. Context menu actions that change a
 * controller end with the same reload, rebuild and reconnect sequence.
 */
using AccessControlLibrary.LiftController;
using log4net;
using Newtonsoft.Json;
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
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ElevatorUserControl.xaml
    /// </summary>
    public partial class ElevatorUserControl : UserControl
    {
        #region Properties
        /// <summary>
        /// Set by the constructor to the most recently created instance, so code elsewhere can
        /// reach this control without holding a reference.
        /// </summary>
        public static ElevatorUserControl Current;
        /// <summary>
        /// Floor tiles currently shown in wpDeviceItems. Both LoadControllerDevicesBy methods
        /// replace the whole list, and the heartbeat and timeout handlers search it by controller
        /// ID. It stays null until the first floor view is built, and those handlers check for
        /// that.
        /// </summary>
        public List<FloorUserControl> listFloors { get; private set; }
        /// <summary>
        /// Buffers card swipe records per controller ID while a controller reports more events to
        /// follow. A buffer is uploaded and cleared, not removed, when the last event of a batch
        /// arrives, so a finished controller keeps its key with an empty list.
        /// </summary>
        internal Dictionary<int, List<EventRecord>> tempElevatorEvents = new Dictionary<int, List<EventRecord>>();
        /// <summary>
        /// Becomes true on the first Loaded event and stays true afterwards.
        /// </summary>
        private bool hasLoadedFirstTime = false;
        /// <summary>
        /// Row that last opened the context menu or was double-clicked. The context menu handlers
        /// read its Item as a LiftController to find the target controller.
        /// </summary>
        private DataGridRow selectedRow = null;
        /// <summary>
        /// Guards RefreshControllers against starting a second refresh while one is still awaiting
        /// its steps.
        /// </summary>
        private bool isRefreshingElevatorControllers = false;
        /// <summary>
        /// Comparer installed as ListCollectionView.CustomSort when the IP address column header is
        /// clicked. It converts each controller's IpAddress through IpAddressSortHelper and
        /// compares the resulting strings, and the stored direction decides which operand comes
        /// first.
        /// </summary>
        public class IpAddressResultSort : IComparer
        {
            /// <summary>
            /// Fixed at construction. A new comparer is created on every header click, so the
            /// direction never changes on an existing instance.
            /// </summary>
            ListSortDirection _direction;
            string _sortMember;
            public IpAddressResultSort(ListSortDirection direction, string sortMember)
            {
                this._direction = direction;
                this._sortMember = sortMember;
            }
            /// <summary>
            /// Both items are cast to LiftController. For any sort member other than "IpAddress"
            /// both strings stay empty, so every pair compares equal and the order is left
            /// unchanged.
            /// </summary>
            public int Compare(object x, object y)
            {
                string first = string.Empty;
                string second = string.Empty;

                // The only sort member this comparer converts.
                if (this._sortMember == "IpAddress")
                {
                    first = IpAddressSortHelper.ToLongIpAddressString((x as AccessControlLibrary.LiftController.LiftController).IpAddress);
                    second = IpAddressSortHelper.ToLongIpAddressString((y as AccessControlLibrary.LiftController.LiftController).IpAddress);
                }

                // Descending swaps the operands instead of negating the result. With the same two
                // strings, Ascending returns first.CompareTo(second) and Descending returns the
                // opposite sign.
                if (this._direction == ListSortDirection.Ascending)
                    return first.CompareTo(second);
                else
                    return second.CompareTo(first);
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Builds the control, registers it as Current, hooks custom sorting, and starts the
        /// startup sequence of loading, socket setup and connecting on the dispatcher.
        /// </summary>
        public ElevatorUserControl()
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so code reaching Current always finds the named
            // XAML elements in place.
            Current = this;
            // Only the IP address column is intercepted in SearchResults_Sorting. Every other
            // column keeps the DataGrid's default sorting.
            this.dgDevices.Sorting += new DataGridSortingEventHandler(SearchResults_Sorting);

            // These steps run in order. Controllers are reloaded from the database, the sockets
            // are rebuilt after a two second pause, and then they connect. The Loaded handler is
            // attached only after all three finish, so the role-based layout is applied after
            // initial setup; when the control was already loaded by then, it is applied at once.
            Dispatcher.Invoke(async () =>
            {
                // load controller connectors
                await LoadElevatorControllers(true);
                await Task.Delay(2000);
                await InitialiseControllers();
                await ConnectToControllers();

                this.Loaded += ControllerUserControl_Loaded;
                if (this.IsLoaded)
                {
                    ControllerUserControl_Loaded(this, new RoutedEventArgs());
                }
            });
        }

        /// <summary>
        /// Applies the role-based layout each time the control loads, then recalculates the row
        /// heights.
        /// </summary>
        private void ControllerUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!hasLoadedFirstTime)
            {
                hasLoadedFirstTime = true;
            }
            // A plain User login gets no controller list. The controllers expander is hidden and
            // collapsed, the floors expander is opened, and the grid is disabled so no controller
            // can be selected. Every other role sees and can use the controller list.
            if (AccessControlStoredVariables.UserLogin == AuthUser.User)
            {
                expControllers.Visibility = Visibility.Collapsed;
                expFloors.IsExpanded = true;
                dgDevices.IsEnabled = false;
                expControllers.IsExpanded = false;
            }
            else
            {
                expControllers.Visibility = Visibility.Visible;
                dgDevices.IsEnabled = true;
            }
            // The expander states may have just changed, so the row heights are recomputed to
            // match them.
            ResizeGrid();
        }
        /// <summary>
        /// Replaces the default sort for the IP address column only. Setting e.Handled stops the
        /// DataGrid from applying its own sort, and the custom comparer is installed on the default
        /// collection view instead.
        /// </summary>
        private void SearchResults_Sorting(object sender, DataGridSortingEventArgs e)
        {
            try
            {
                var column = e.Column;
                if (column.SortMemberPath == "IpAddress")
                {
                    IComparer comparer = null;

                    e.Handled = true;
                    // Toggles the sort direction by hand because the default sort is bypassed. An
                    // unsorted column (null) or a descending one becomes Ascending, and an
                    // ascending one becomes Descending. Clicking the header twice therefore gives
                    // Ascending and then Descending.
                    column.SortDirection = (column.SortDirection != ListSortDirection.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
                    // The default view of a List-backed ItemsSource is a ListCollectionView.
                    // Setting CustomSort clears any SortDescriptions and re-sorts the view with
                    // the comparer.
                    ListCollectionView lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(dgDevices.ItemsSource);
                    comparer = new IpAddressResultSort((ListSortDirection)column.SortDirection, column.SortMemberPath);
                    lcv.CustomSort = comparer;
                }                
            }
            catch (Exception ex)
            {
                // A sorting failure is only written to the console, and the grid keeps its
                // previous order.
                Console.WriteLine("Error: " + ex.Message);
            }
        }
        #endregion Constructor

        #region Events
        private void AppComms_OnReceivedAsync(object sender, EventArgs e)
        {
        }

        #endregion

        #region Methods
        /// <summary>
        /// Rebuilds every elevator socket from the current ElevatorControllers list on a thread
        /// pool thread. Old sockets are unhooked and disposed, then a new socket is created per
        /// record in the same index order, its events are hooked, and it is enabled when the record
        /// is enabled outside design time. Floors are reloaded, and the grid is rebound on the UI
        /// thread. Connecting is left to ConnectToControllers, which callers await next.
        /// </summary>
        public async Task InitialiseControllers()
        {
            await Task.Run(async () =>
            {
                // initialise elevator controllers from database
                if (AccessControlStoredVariables.ElevatorControllerSockets != null && AccessControlStoredVariables.ElevatorControllerSockets.Count > 0)
                {
                    for(int i = 0;i < AccessControlStoredVariables.ElevatorControllerSockets.Count;i++)
                    {
                        if (AccessControlStoredVariables.ElevatorControllerSockets[i] != null)
                        {
                            try
                            {
                                // Handlers are removed before Dispose so discarded sockets cannot
                                // call into this control, and so rebuilding never leaves a handler
                                // attached twice. A failure on one socket is swallowed so the
                                // others are still torn down.
                                AccessControlStoredVariables.ElevatorControllerSockets[i].Heartbeat -= OnHeartbeat;
                                AccessControlStoredVariables.ElevatorControllerSockets[i].CardSwipeEvent -= OnRecordEvent;
                                AccessControlStoredVariables.ElevatorControllerSockets[i].ControllerTimedOut -= OnControllerTimedOut;
                                AccessControlStoredVariables.ElevatorControllerSockets[i].ConnectionStatusChanged -= OnConnectionStatusChanged;
                                AccessControlStoredVariables.ElevatorControllerSockets[i].Dispose();
                            }
                            catch { }
                        }
                    }
                }

                // if there already is controllers setup
                AccessControlStoredVariables.ElevatorControllerSockets.Clear();
                // generate new controller set
                for (int i = 0; i < AccessControlStoredVariables.ElevatorControllers.Count; i++)
                {
                    // re-initialise the controller time
                    AccessControlStoredVariables.ElevatorControllers[i].ControllerTime = null;
                    // split ipaddress string into parts
                    var ipAddressParts = AccessControlStoredVariables.ElevatorControllers[i].IpAddress.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    // parse ip address
                    var ipe = new IPEndPoint(new IPAddress(new byte[] { Convert.ToByte(ipAddressParts[0]), Convert.ToByte(ipAddressParts[1]), Convert.ToByte(ipAddressParts[2]), Convert.ToByte(ipAddressParts[3]) }), AccessControlStoredVariables.ElevatorControllers[i].Port);
                    // store controller to access controllers list
                    AccessControlStoredVariables.ElevatorControllerSockets.Add(new IxviLio.AccessControlSocket(ipe.Address.ToString(), ipe.Port, ControllerTypeEnum.Elevator, false, AccessControlStoredVariables.ElevatorControllers[i].LiftControllerID));
                    // Last() is the socket added just above, which keeps socket i paired with
                    // ElevatorControllers[i]. That socket is built from the record's IpAddress,
                    // which must split into four dot-separated parts that each convert to a byte.
                    // Otherwise Convert.ToByte or the part indexing throws, and the rest of the
                    // rebuild stops.
                    AccessControlStoredVariables.ElevatorControllerSockets.Last().Heartbeat += OnHeartbeat;
                    AccessControlStoredVariables.ElevatorControllerSockets.Last().CardSwipeEvent += OnRecordEvent;
                    AccessControlStoredVariables.ElevatorControllerSockets.Last().ControllerTimedOut += OnControllerTimedOut;
                    AccessControlStoredVariables.ElevatorControllerSockets.Last().ConnectionStatusChanged += OnConnectionStatusChanged;

                    // enable the controller connection
                    if (AccessControlStoredVariables.ElevatorControllers[i].Enabled && !AccessControlStoredVariables.DesignTime)
                    {
                        // Marked as not connected until an event reports otherwise. Disabled
                        // records still get a socket, to keep the index pairing, but its Enabled
                        // flag is left unset and ConnectToControllers skips them.
                        AccessControlStoredVariables.ElevatorControllers[i].isConnected = false;
                        AccessControlStoredVariables.ElevatorControllerSockets.Last().Enabled = true;
                    }

                }

                // Floors are re-read here so the floor views built afterwards match the rebuilt
                // controller set.
                AccessControlStoredVariables.Floors = await LiftControlDatabaseManager.GetFloors();
                this.Dispatcher.Invoke(() =>
                {
                    // Clearing DataContext first forces WPF to rebind. Assigning the same list
                    // instance again would not raise a change, so the grid would not refresh.
                    dgDevices.DataContext = null;
                    dgDevices.DataContext = AccessControlStoredVariables.ElevatorControllers;
                });
            });
        }

        /// <summary>
        /// Connects each enabled controller in index order, awaiting one before starting the next.
        /// It does nothing unless both lists are non-empty and of equal length, because socket i is
        /// paired with record i. The loading overlay is shown only to logins ranked below
        /// Installer, and IsElevatorControllersConnecting is set for the whole loop.
        /// </summary>
        public async Task ConnectToControllers()
        {
            try
            {
                if (AccessControlStoredVariables.ElevatorControllerSockets != null && AccessControlStoredVariables.ElevatorControllerSockets.Count > 0
            && AccessControlStoredVariables.ElevatorControllers != null && AccessControlStoredVariables.ElevatorControllers.Count > 0
            && AccessControlStoredVariables.ElevatorControllerSockets.Count == AccessControlStoredVariables.ElevatorControllers.Count)
                {
                    if (AccessControlStoredVariables.UserLogin < AuthUser.Installer)
                        AccessControlMain.Current.ShowLoading("Connecting to Controllers...");

                    AccessControlStoredVariables.IsElevatorControllersConnecting = true;
                    for (int i = 0; i < AccessControlStoredVariables.ElevatorControllers.Count; i++)
                    {
                        if (AccessControlStoredVariables.ElevatorControllers[i].Enabled && !AccessControlStoredVariables.DesignTime)
                        {
                            // The record uses three connection states: null means connecting,
                            // false means offline and true means online. The grid can show the
                            // connecting state while Connect is awaited.
                            AccessControlStoredVariables.ElevatorControllers[i].isConnected = null;
                            await AccessControlStoredVariables.ElevatorControllerSockets[i].Connect();

                            if (AccessControlStoredVariables.ElevatorControllerSockets[i].IsConnected)
                            {
                                // After a successful connection the loop waits 250 ms before
                                // moving to the next controller. A failed connection moves on at
                                // once.
                                await Task.Delay(250);
                            }
                        }
                    }
                    AccessControlStoredVariables.IsElevatorControllersConnecting = false;
                }
            }
            catch (Exception)
            {
            }

            // The overlay is shared with door controller connecting, so it is hidden only when
            // that is not still running. This runs whether or not the connect loop threw.
            if (AccessControlStoredVariables.UserLogin < AuthUser.Installer && !AccessControlStoredVariables.IsDoorControllersConnecting)
                AccessControlMain.Current.HideLoading();
        }

        /// <summary>
        /// Maps the sending socket back to its record by ControllerID. A Connecting state sets
        /// isConnected to null, and any other state copies the socket's own IsConnected value.
        /// </summary>
        private void OnConnectionStatusChanged(object sender, ConnectionStateEnum e)
        {
            // Get controller ID
            var controllerId = (sender as AccessControlSocket).ControllerID;
            var index = AccessControlStoredVariables.ElevatorControllers.FindIndex(x => x.LiftControllerID == controllerId);
            if (e == ConnectionStateEnum.Connecting)
                AccessControlStoredVariables.ElevatorControllers[index].isConnected = null;
            else
                AccessControlStoredVariables.ElevatorControllers[index].isConnected = (sender as AccessControlSocket).IsConnected;
        }

        /// <summary>
        /// On heartbeat event from the elevator instruction, follow up on the heartbeat from the the device by updating the
        /// status of the floor relays and setting the controller time
        /// </summary>
        /// <param name="sender">Null sender value</param>
        /// <param name="e">The heartbeat event containing the data from the controller</param>
        private void OnHeartbeat(object sender, HeartbeatResponse e)
        {
            // run heartbeat event processor
            Task.Run(() =>
            {
                // The handler returns at once, and the work runs on a thread pool task. UI objects
                // and the bound records are then changed only inside Dispatcher.Invoke.
                try
                {
                    // Heartbeats of any other type are ignored.
                    if (e is ElevatorControllerHeartbeat)
                    {
                        ElevatorControllerHeartbeat heartbeat = e as ElevatorControllerHeartbeat;
                        this.Dispatcher.Invoke(() =>
                        {
                            // get controller by event id
                            LiftController controller = AccessControlStoredVariables.ElevatorControllers.Find(x => x.LiftControllerID == heartbeat.ControllerID);
                            // The record and the socket are both found by the heartbeat's
                            // controller ID. A heartbeat whose ID is missing from either list
                            // changes nothing.
                            AccessControlSocket socket = AccessControlStoredVariables.ElevatorControllerSockets.Find(x => x.ControllerID == heartbeat.ControllerID);

                            // if controller and socket is not null
                            if (controller != null && socket != null)
                            {
                                // create controller refernce
                                var ctrlr = new { Database = controller, Network = socket };

                                // check if controller is not enabled
                                if (!ctrlr.Database.Enabled && ctrlr.Network.IsConnected)
                                {
                                    // A record disabled in the database but still connected is
                                    // disconnected here, and the rest of the heartbeat is ignored.
                                    ctrlr.Network.Disconnect();
                                    return;
                                }
                                // look up floors connected to controller
                                List<FloorUserControl> ctrlrFloors = null;
                                // With no floor view built yet, only the connection state and the
                                // controller time are updated.
                                if (listFloors != null)
                                    ctrlrFloors = listFloors.FindAll(x => x.IElevatorController.ControllerID == heartbeat.ControllerID);

                                // update lift controller connection state
                                if (ctrlr.Database.isConnected != true)
                                    ctrlr.Database.isConnected = true;

                                // update lift controller time
                                ctrlr.Database.ControllerTime = (heartbeat as ElevatorControllerHeartbeat).Time;

                                // Only tiles belonging to this controller are touched. A floor
                                // view of another controller, or of another controller in the area
                                // view, is left alone.
                                if (ctrlrFloors != null)
                                {
                                    for (int i = 0; i < ctrlrFloors.Count; i++)
                                    {
                                        // Inactive floors keep the dimmed look set when the view
                                        // was built. Active ones are restored to full opacity and
                                        // re-enabled, which undoes the dimming applied by
                                        // OnControllerTimedOut.
                                        if (ctrlrFloors[i].Floor.Active)
                                        {
                                            // Floor numbers are 1-based and relay indexes are
                                            // 0-based, so floor 1 reads relay 0 and floor 8 reads
                                            // relay 7. An activated relay shows the floor as Active,
                                            // and a deactivated one shows it as Inactive.
                                            int relayNumber = ctrlrFloors[i].FloorNumber - 1;
                                            ctrlrFloors[i].IsEnabled = true;
                                            ctrlrFloors[i].Opacity = 1.0;
                                            ctrlrFloors[i].State = (heartbeat.ElevatorRelayState[relayNumber] == RelayEnum.RelayActivated) ? FloorUserControl.ElevatorState.Active : FloorUserControl.ElevatorState.Inactive;
                                        }
                                    }
                                }
                            }
                        });
                    }

                }
                catch (Exception ex)
                {
                    // Any failure while processing a heartbeat is logged, and the UI keeps its
                    // previous state.
                    VelraVia.Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex);
                }
            });
        }

        /// <summary>
        /// Controller timeout event; triggered when the controller has not communicated with this instance of the software
        /// in a long time
        /// </summary>
        /// <param name="sender">Sender containing the access control socket instance of the device</param>
        /// <param name="e">Event data for timeout events</param>
        private void OnControllerTimedOut(object sender, AccessControlSocket.TimeOutResponse e)
        {
            // Runs on the UI thread because it changes bound records and floor tiles. It finds the
            // record by the socket's ControllerID, marks it offline, clears its controller time
            // and dims its active floor tiles.
            this.Dispatcher.Invoke(() =>
            {
                // get controller id from the access control socket
                var controllerId = (sender as AccessControlSocket).ControllerID;
                var index = AccessControlStoredVariables.ElevatorControllers.FindIndex(x => x.LiftControllerID == controllerId);

                // check if controller instance is still connected
                if (AccessControlStoredVariables.ElevatorControllers[index].isConnected != null && AccessControlStoredVariables.ElevatorControllers[index].isConnected != false)
                {
                    // Only an online (true) record is set to false. A record still in the
                    // connecting state (null) is left as it is.
                    AccessControlStoredVariables.ElevatorControllers[index].isConnected = false;
                }
                // Clearing the time makes the grid show no controller time until the next
                // heartbeat sets it again.
                AccessControlStoredVariables.ElevatorControllers[index].ControllerTime = null;
                // check if there is any relay controllers
                if (listFloors != null)
                {
                    // fetch floors connected to relay controllers
                    List<FloorUserControl> ctrlrFloors = listFloors.FindAll(x => x.IElevatorController.ControllerID == controllerId);
                    // Only tiles of the timed-out controller are changed. Other controllers' tiles
                    // in the same view are unaffected.
                    if (ctrlrFloors != null)
                    {
                        for (int i = 0; i < ctrlrFloors.Count; i++)
                        {
                            if (ctrlrFloors[i].Floor.Active)
                            {
                                // Admin and Soltedex users can still interact with floors on an
                                // offline controller, while everyone else gets them disabled.
                                if (AccessControlStoredVariables.UserLogin == AuthUser.Admin || AccessControlStoredVariables.UserLogin == AuthUser.Soltedex)
                                {
                                    ctrlrFloors[i].IsEnabled = true;
                                }
                                else
                                {
                                    ctrlrFloors[i].IsEnabled = false;
                                }
                                // Active floors of an offline controller are always dimmed to half
                                // opacity, whatever the role. Only the enabled state depends on
                                // the login.
                                ctrlrFloors[i].Opacity = 0.5;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Event handler being called when a received event is decoded from the server;
        /// the decoded event information will place the event in the event database and will be
        /// locally displayed in the recent events user control
        /// </summary>
        /// <param name="sender">Sender is null</param>
        /// <param name="e">Event data object from the server</param>
        private void OnRecordEvent(object sender, CardSwipeEventResponse e)
        {
            // Collects card swipe events into per-controller batches. While EventsToFollow is
            // above zero, the record is only buffered and the recent events loading indicator is
            // shown. When a response arrives with zero, that record is added and the whole buffer
            // is uploaded and cleared. For example, three events arriving with EventsToFollow 2, 1
            // and 0 upload one list of three records on the third.
            try
            {
                // Assumes every card swipe from an elevator socket is an
                // ElevatorCardSwipeEventResponse. Any other type makes response null, and the
                // outer catch hides the loading indicator.
                ElevatorCardSwipeEventResponse response = e as ElevatorCardSwipeEventResponse;
                if (response.EventsToFollow > 0)
                {
                    // The indicator is shown once per batch, not on every buffered event.
                    if (!RecentEventsUserControl.Current.IsLoading)
                        RecentEventsUserControl.Current.ShowLoading();

                    // A controller that has already sent a batch keeps its key with an emptied
                    // list, so later batches usually take this branch.
                    if (tempElevatorEvents.ContainsKey(response.ControllerID))
                    {
                        tempElevatorEvents[response.ControllerID].Add(new EventRecord()
                        {
                            LiftControllerID = response.ControllerID,
                            FloorID = response.FloorNumber,
                            CardNumber = response.CardNumber,
                            EventID = (int)response.EventID,
                            Time = response.Time
                        });
                    }
                    else
                    {
                        try
                        {
                            EventRecord eventRecord = new EventRecord()
                            {
                                LiftControllerID = response.ControllerID,
                                FloorID = response.FloorNumber,
                                CardNumber = response.CardNumber,
                                EventID = (int)response.EventID,
                                Time = response.Time
                            };
                            List<EventRecord> eventRecords = new List<EventRecord>();
                            eventRecords.Add(eventRecord);
                            if (tempElevatorEvents.ContainsKey(e.ControllerID))
                            {
                                tempElevatorEvents[e.ControllerID].Add(eventRecord);
                            }
                            else
                            {
                                // First event ever buffered for this controller, so a new list is
                                // created holding just this record.
                                tempElevatorEvents?.Add(eventRecord.LiftControllerID,eventRecords);
                            }                            
                        }
                        catch (Exception ex)
                        {
                            
                        }                     
                    }
                }
                else
                {
                    if (tempElevatorEvents.ContainsKey(response.ControllerID))
                    {
                        tempElevatorEvents[response.ControllerID].Add(new EventRecord()
                        {
                            LiftControllerID = response.ControllerID,
                            FloorID = response.FloorNumber,
                            CardNumber = response.CardNumber,
                            EventID = (int)response.EventID,
                            Time = response.Time
                        });

                        // The whole batch goes up in one call, and then the list is emptied while
                        // its key is kept. This is the state the completion check below treats as
                        // done.
                        RecentEventsUserControl.Current.UploadEvents(tempElevatorEvents[response.ControllerID]);
                        tempElevatorEvents[response.ControllerID].Clear();
                    }
                    else
                    {
                        try
                        {
                            EventRecord eventRecord = new EventRecord()
                            {
                                LiftControllerID = response.ControllerID,
                                FloorID = response.FloorNumber,
                                CardNumber = response.CardNumber,
                                EventID = (int)response.EventID,
                                Time = response.Time
                            };
                            List<EventRecord> eventRecords = new List<EventRecord>();
                            eventRecords.Add(eventRecord);
                            if (tempElevatorEvents.ContainsKey(e.ControllerID))
                            {
                                tempElevatorEvents[e.ControllerID].Add(eventRecord);
                            }
                            else
                            {
                                tempElevatorEvents?.Add(eventRecord.LiftControllerID, eventRecords);
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                        // A controller with no earlier buffer uploads a one-record list. The
                        // loading indicator is then hidden only when every buffer here, and the
                        // alarm and swipe buffers kept by ControllerUserControl, are empty, since
                        // all of them feed the same recent events view.
                        RecentEventsUserControl.Current.UploadEvents(tempElevatorEvents[response.ControllerID]);
                        tempElevatorEvents[response.ControllerID].Clear();
                    }

                    // check when all controller events has been uploaded; allow recent events user control hide loading function to execute
                    if(tempElevatorEvents.All(x=>x.Value?.Count == 0) && ControllerUserControl.Current.tempAlarmEvents.All(x => x.Value?.Count == 0) && ControllerUserControl.Current.tempSwipeEvents.All(x => x.Value?.Count == 0))
                        RecentEventsUserControl.Current.HideLoading();
                }
            }
            catch (Exception ex)
            {
                // A failure still hides the indicator so it does not stay on screen. Any records
                // already buffered remain until the controller's next final event.
                RecentEventsUserControl.Current.HideLoading();
            }
        }

        /// <summary>
        /// On controller selection changed; upon valid selection of the devices from the list, create a new list of
        /// elevator floors to show their current state and relations with the controller
        /// </summary>
        /// <param name="sender">Sender container the list of devices with selected index as important information</param>
        /// <param name="e">Eventdata; irrelevant for this event</param>
        private void dgDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // check if there is any items selected from the device datagrid
            if (dgDevices.SelectedIndex > -1)
            {
                // load floors connected to the controller
                LoadControllerDevicesByController();
            }
        }

        /// <summary>
        /// Load all elevator controllers objects from the database; these will be displayed in a datagrid contructed in a 
        /// specific manor that is suitable for mutiple controllers
        /// </summary>
        /// <param name="update">Boolean value determining wether to reset the controller list from the database</param>
        public async Task LoadElevatorControllers(bool update = false)
        {
            // With update true, the list is replaced by a fresh database read and every record is
            // marked offline. With false, the existing record objects are kept, along with any
            // unsaved state they carry.
            if (update)
            {
                // fetch relay controllers from the database
                AccessControlStoredVariables.ElevatorControllers = await LiftControlDatabaseManager.GetLiftControllersAsync();
                AccessControlStoredVariables.ElevatorControllers.ForEach(x => { x.isConnected = false; });
            }

            // The floor tiles are cleared in both cases, because they refer to sockets that
            // callers are about to rebuild.
            wpDeviceItems.Children.Clear();
        }

        /// <summary>
        /// Load all floors connected to the controller sent from the service and method parameters; request will return a set of 
        /// elevator floors to controller on an individual side to listen to access requests for elevator movements around the area
        /// </summary>
        public void LoadControllerDevicesByController()
        {
            // Builds floor tiles for the controller selected in the grid, replacing listFloors and
            // the wrap panel contents. It does nothing when no row is selected, or when the
            // selection is not a LiftController.
            if (dgDevices.SelectedIndex > -1)
            {
                // get the selected controller reference
                LiftController selectedController = dgDevices.SelectedItem as LiftController;
                if (selectedController != null)
                {
                    // A new list replaces the old one, so the heartbeat and timeout handlers see
                    // only the tiles built here.
                    listFloors = new List<FloorUserControl>();
                    // construct floors list query from database
                    var floors = AccessControlStoredVariables.Floors.FindAll(x => x.LiftControllerID == selectedController.LiftControllerID);

                    wpDeviceItems.Children.Clear();
                    // The panel label names the selected controller.
                    lblFloorsDescription.Content = "Floors - " + selectedController.Description + " [Elevator Controller]";
                    if (floors != null)
                    {
                        for (int i = 0; i < floors.Count; i++)
                        {
                            // Each tile gets the first socket whose ControllerID matches, or null
                            // when the controller has no socket.
                            FloorUserControl floorControl = new FloorUserControl(floors[i], AccessControlStoredVariables.ElevatorControllerSockets.FirstOrDefault(il => il.ControllerID == selectedController.LiftControllerID));

                            // Tile look: an active floor on an enabled, online controller is shown
                            // at full opacity. An active floor otherwise is shown at half opacity
                            // and stays usable only for the two roles tested. An inactive floor is
                            // shown at one third opacity.
                            if (floorControl.Floor.Active)
                            {
                                if (selectedController.Enabled && selectedController.isConnected == true)
                                {
                                    floorControl.Opacity = 1.0;
                                }
                                else
                                {
                                    if (AccessControlStoredVariables.UserLogin == AuthUser.Admin || AccessControlStoredVariables.UserLogin == AuthUser.Soltedex)
                                    {
                                        floorControl.IsEnabled = true;
                                    }
                                    else
                                    {
                                        floorControl.IsEnabled = false;
                                    }
                                    floorControl.Opacity = 0.5;
                                }
                            }
                            else
                            {
                                floorControl.Opacity = 0.33;
                            }
                            // Each floor is added before it is indexed, so listFloors[i] is always
                            // the tile just created.
                            listFloors.Add(floorControl);
                            // Any parameter change on a floor rebuilds the whole list through
                            // ElevatorControllerUserControl_OnUpdatedFloor.
                            listFloors[i].FloorParametersUpdated += ElevatorControllerUserControl_OnUpdatedFloor;
                            wpDeviceItems.Children.Add(listFloors[i]);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Load all floors connected to the controller sent from the service and method parameters; request will return a set of 
        /// elevator floors to controller on an individual side to listen to access requests for elevator movements around the area
        /// </summary>
        /// <param name="areaId">Area id number; -1 loads all floors</param>
        public void LoadControllerDevicesByArea(int areaId)
        {
            // create new elevator floor list
            listFloors = new List<FloorUserControl>();
            // clear the previously constructed user control containing the floors
            wpDeviceItems.Children.Clear();

            // adjust floors count
            int index = 0;
            // all floors
            if (areaId == -1)
            {
                // load all doors if no controllers found
                for (int i = 0; i < AccessControlStoredVariables.Floors.Count; i++)
                {
                    // Only areaId -1, meaning all floors, builds anything. Any other value leaves
                    // an empty list and an empty panel. A floor is shown only if a socket and a
                    // record exist for its controller, and only if the floor is active. A failure
                    // on one floor is swallowed, and that floor is skipped.
                    try
                    {
                        var socket = AccessControlStoredVariables.ElevatorControllerSockets.FirstOrDefault(x => x.ControllerID == AccessControlStoredVariables.Floors[i].LiftControllerID);
                        if (socket != null)
                        {
                            // Enabled controller
                            var liftController = AccessControlStoredVariables.ElevatorControllers.Find(x => x.LiftControllerID == socket.ControllerID);
                            if (liftController != null)
                            {
                                // The tile is created before the Active test, so inactive floors
                                // create a tile that is never shown.
                                FloorUserControl floorControl = new FloorUserControl(AccessControlStoredVariables.Floors[i], socket);
                                if (AccessControlStoredVariables.Floors[i].Active)
                                {
                                    listFloors.Add(floorControl);
                                    // A separate index counts only the tiles actually added,
                                    // because skipped floors leave gaps in i. If floors 0 and 2
                                    // are active and floor 1 is not, they become listFloors[0] and
                                    // listFloors[1].
                                    listFloors[index].FloorParametersUpdated += ElevatorControllerUserControl_OnUpdatedFloor;

                                    if (floorControl.Floor.Active)
                                    {
                                        // Same look rules as the per-controller view: full opacity
                                        // when enabled and online, otherwise half opacity with the
                                        // enabled state set by role.
                                        if (liftController.Enabled && liftController.isConnected == true)
                                        {
                                            floorControl.Opacity = 1.0;
                                        }
                                        else
                                        {
                                            if (AccessControlStoredVariables.UserLogin == AuthUser.Admin || AccessControlStoredVariables.UserLogin == AuthUser.Soltedex)
                                            {
                                                floorControl.IsEnabled = true;
                                            }
                                            else
                                            {
                                                floorControl.IsEnabled = false;
                                            }
                                            floorControl.Opacity = 0.5;
                                        }
                                    }
                                    else
                                    {
                                        floorControl.Visibility = Visibility.Collapsed;
                                        floorControl.Opacity = 0.33;
                                    }
                                    wpDeviceItems.Children.Add(listFloors[index]);
                                    index++;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the selected controller's floor view after a floor reports changed parameters.
        /// In the all-floors view no grid row is selected, so the rebuild does nothing there.
        /// </summary>
        private void ElevatorControllerUserControl_OnUpdatedFloor(object sender, EventArgs e)
        {
            LoadControllerDevicesByController();
        }
        #endregion

        #region Events
        #region Context Menu
        /// <summary>
        /// Create new controller elevator controller; open window with add editor and reset instance object upon successful execute
        /// </summary>
        /// <param name="sender">null</param>
        /// <param name="e">innocent event data</param>
        private async void AddController_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the window closes. Only a true result, a saved controller,
            // triggers the full reload, rebuild and reconnect sequence.
            bool? success = new ElevatorControllerWindow(WindowTypeEnum.Add).ShowDialog();
            if (success == true)
            {
                // reload controllers and refresh connection
                await LoadElevatorControllers(true);
                await InitialiseControllers();
                await ConnectToControllers();
            }
        }

        /// <summary>
        /// Remembers the row under the menu and enables Edit and Delete. Actions that talk to
        /// controllers are enabled only when both the socket list and the record list are
        /// non-empty.
        /// </summary>
        private void DataGridRow_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            this.selectedRow = sender as DataGridRow;
            menuDelete.IsEnabled = menuEdit.IsEnabled = true;
            if (AccessControlStoredVariables.ElevatorControllerSockets != null && AccessControlStoredVariables.ElevatorControllerSockets.Count > 0
                && AccessControlStoredVariables.ElevatorControllers != null && AccessControlStoredVariables.ElevatorControllers.Count > 0)
            {
                menuUploadParametersSingle.IsEnabled = menuUploadParametersAll.IsEnabled = menuCardSync.IsEnabled = menuRefresh.IsEnabled = menuBrowseTo.IsEnabled = menuSyncTimeDate.IsEnabled = menuTimezones.IsEnabled = true;
            }
            else
            {
                menuUploadParametersSingle.IsEnabled = menuUploadParametersAll.IsEnabled = menuCardSync.IsEnabled = menuRefresh.IsEnabled = menuBrowseTo.IsEnabled = menuSyncTimeDate.IsEnabled = menuTimezones.IsEnabled = false;
            }
        }

        /// <summary>
        /// Closing the menu disables the row-specific items again. The all-controller items stay
        /// enabled unless there are no sockets or no records.
        /// </summary>
        private void dgDevices_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            menuUploadParametersSingle.IsEnabled = menuCardSync.IsEnabled = menuDelete.IsEnabled = menuEdit.IsEnabled = menuTimezones.IsEnabled = false;
            if (AccessControlStoredVariables.ElevatorControllerSockets == null || AccessControlStoredVariables.ElevatorControllerSockets.Count == 0
                || AccessControlStoredVariables.ElevatorControllers == null || AccessControlStoredVariables.ElevatorControllers.Count == 0)
            {
                menuUploadParametersAll.IsEnabled = menuRefresh.IsEnabled = menuBrowseTo.IsEnabled = menuSyncTimeDate.IsEnabled = false;
            }
        }

        /// <summary>
        /// User input for syncronising all cards listed as valid in the database , executed cards are all cards displayed in the cards list;
        /// while program is synconising; show a loading prompt blocking off any interaction and hide the loading prompt once everything is done
        /// in the software
        /// </summary>
        /// <param name="sender">null</param>
        /// <param name="e">pointless event helpers</param>
        private void menuCardSync_Click(object sender, RoutedEventArgs e)
        {
            // parse access control socket object based on controller id from the select row object
            AccessControlSocket ac = AccessControlStoredVariables.ElevatorControllerSockets.FirstOrDefault(c => c.ControllerID == (selectedRow.Item as AccessControlLibrary.LiftController.LiftController).LiftControllerID);

            // sync all access cards listed in the current view in the application to the device
            CardAccessUserControl.Current.SyncCardsToPickedControllers(new List<AccessControlSocket>(), new List<AccessControlSocket>() { ac });
        }

        /// <summary>
        /// Opens the edit window for a row's controller, passing both its socket and its record. A
        /// controller with no matching socket is not editable, and the method returns. A saved edit
        /// reloads records from the database and rebuilds and reconnects every socket. Failures are
        /// swallowed.
        /// </summary>
        private async void EditRow(DataGridRow row)
        {
            try
            {
                LiftController controller = row.Item as LiftController;

                // find the device with the controller object id
                var instance = AccessControlStoredVariables.ElevatorControllerSockets.Find(c => c.ControllerID == controller.LiftControllerID);
                if (instance == null)
                    return;

                // create edit window for editing the current selected controller element
                bool? success = new ElevatorControllerWindow(WindowTypeEnum.Edit, instance, row.Item as LiftController).ShowDialog();
                if (success == true)
                {
                    // reload controllers and refresh connection
                    await LoadElevatorControllers(true);
                    await InitialiseControllers();
                    await ConnectToControllers();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Double-clicking a row edits it directly, without opening the context menu.
        /// </summary>
        private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.selectedRow = sender as DataGridRow;
            EditRow(this.selectedRow);
        }

        private void EditController_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // EditRow receives the row as an argument. Clearing selectedRow afterwards therefore
            // does not affect the edit already in progress.
            EditRow(this.selectedRow);
            this.selectedRow = null;
        }

        private async void DeleteController_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer deletes the record. The reload, rebuild and reconnect sequence
            // below runs whatever the answer.
            bool continueOperation = await AccessControlMain.Current.ShowDialogMessageBox("Delete Controller", "Are you sure that you want to remove this controller from the list?", MessageBoxButton.YesNo);
            if (continueOperation)
            {
                await LiftControlDatabaseManager.DeleteLiftController((selectedRow.Item as LiftController).LiftControllerID);
            }
            // refresh elevator devices
            await LoadElevatorControllers(true);
            await InitialiseControllers();
            await ConnectToControllers();
        }

        private void lbArea_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        /// <summary>
        /// Resetting to -1 and back to 0 always raises SelectionChanged, even when item 0 is
        /// already selected. Each click therefore reloads the all-floors view.
        /// </summary>
        private void lbArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            lbArea.SelectedIndex = -1;
            lbArea.SelectedIndex = 0;
        }

        private void lbArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // uncheck selected controller
            if (lbArea.SelectedIndex > -1)
            {
                // Clearing the grid selection makes the floor panel show the area view. Its
                // SelectionChanged with index -1 does not rebuild the per-controller floors.
                dgDevices.SelectedIndex = -1;

                // selection local paths
                lblFloorsDescription.Content = "Floors - All Floors [Area]";

                LoadControllerDevicesByArea(-1);
            }
        }
        #endregion Event-Context-Menu

        private void wpDeviceItems_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {

        }

        private void TimeZones_Click(object sender, RoutedEventArgs e)
        {
            // The window receives the socket whose ControllerID matches the selected row's
            // controller.
            var lift = selectedRow.Item as LiftController;
            var liftSocket = AccessControlStoredVariables.ElevatorControllerSockets.FirstOrDefault(x => x.ControllerID == lift.LiftControllerID);
            if (lift != null)
            {
                ElevatorTimeZoneWindow timeZoneWindow = new ElevatorTimeZoneWindow(liftSocket);
                timeZoneWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Turns the fire alarm on for every connected elevator socket, one at a time, awaiting
        /// each response before the next. Disconnected sockets are skipped and are not retried
        /// later.
        /// </summary>
        private async void menuFireAlarmOn_Click(object sender, RoutedEventArgs e)
        {
            if (AccessControlStoredVariables.ElevatorControllerSockets != null && AccessControlStoredVariables.ElevatorControllerSockets.Count > 0)
            {
                for (int i = 0; i < AccessControlStoredVariables.ElevatorControllerSockets.Count; i++)
                {
                    if (AccessControlStoredVariables.ElevatorControllerSockets[i].IsConnected)
                    {
                        await AccessControlStoredVariables.ElevatorControllerSockets[i].SendInstructionWithResponse(AlarmControl.SetFireAlarm(true));
                    }
                }
            }
        }

        /// <summary>
        /// Same loop as the fire alarm on handler, sending the off instruction instead.
        /// </summary>
        private async void menuFireAlarmOff_Click(object sender, RoutedEventArgs e)
        {
            if (AccessControlStoredVariables.ElevatorControllerSockets != null && AccessControlStoredVariables.ElevatorControllerSockets.Count > 0)
            {
                for (int i = 0; i < AccessControlStoredVariables.ElevatorControllerSockets.Count; i++)
                {
                    if (AccessControlStoredVariables.ElevatorControllerSockets[i].IsConnected)
                    {
                        await AccessControlStoredVariables.ElevatorControllerSockets[i].SendInstructionWithResponse(AlarmControl.SetFireAlarm(false));
                    }
                }
            }
        }

        /// <summary>
        /// Upload all parameters to all controllers in the list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuUploadParameters_All_Click(object sender, RoutedEventArgs e)
        {
            UploadAllParameters();
        }

        /// <summary>
        /// Sends controller parameters and then time zones to every online controller, pairing
        /// sockets and records by index, so it requires lists of equal length. The main window is
        /// disabled behind a loading overlay for the whole run. Any failure ends the loop silently,
        /// and the window is re-enabled afterwards.
        /// </summary>
        private async void UploadAllParameters()
        {
            AccessControlMain.Current.ShowLoading("Uploading parameters to controllers, this may take a few minutes...");
            AccessControlMain.Current.IsEnabled = false;
            try
            {
                if (AccessControlStoredVariables.ElevatorControllerSockets != null && AccessControlStoredVariables.ElevatorControllerSockets.Count > 0
            && AccessControlStoredVariables.ElevatorControllers != null && AccessControlStoredVariables.ElevatorControllers.Count > 0
            && AccessControlStoredVariables.ElevatorControllerSockets.Count == AccessControlStoredVariables.ElevatorControllers.Count)
                {
                    for (int i = 0; i < AccessControlStoredVariables.ElevatorControllerSockets.Count; i++)
                    {
                        // Only records marked online (true) are sent. Offline or connecting
                        // controllers are skipped.
                        if (AccessControlStoredVariables.ElevatorControllers[i].isConnected == true)
                        {
                            // Direction
                            List<bool> boolElements = new List<bool>();
                            // Each Direction value becomes 8 booleans, least significant bit
                            // first. The 32-bit BitArray is cut down to its low 8 bits. A value of
                            // 5 gives true, false, true, false, false, false, false, false. A
                            // Direction array of n values gives 8n flags.
                            for (int j = 0; j < AccessControlStoredVariables.ElevatorControllers[i].Direction.Length; j++)
                            {
                                BitArray b = new BitArray(new int[] { AccessControlStoredVariables.ElevatorControllers[i].Direction[j] });
                                b.Length = 8;
                                bool[] boolArray = new bool[b.Count];
                                b.CopyTo(boolArray, 0);
                                boolElements.AddRange(boolArray);
                            }

                            // parameters
                            await AccessControlStoredVariables.ElevatorControllerSockets[i].SendInstructionWithResponse(Instruction.Settings.SetElevatorControllerParameter(AccessControlStoredVariables.ElevatorControllers[i].AlarmOut_InvalidCard,
                                AccessControlStoredVariables.ElevatorControllers[i].AlarmOut_InvalidTime,
                                (short)((byte)AccessControlStoredVariables.ElevatorControllers[i].FirstFloorDelay),
                                (short)((byte)AccessControlStoredVariables.ElevatorControllers[i].OpenTime),
                                AccessControlStoredVariables.ElevatorControllers[i].Duress,
                                (byte)AccessControlStoredVariables.ElevatorControllers[i].Group,
                                AccessControlStoredVariables.ElevatorControllers[i].Direct,
                                boolElements.ToArray()));

                            // upload timezones
                            await UploadTimeZoneParameters(AccessControlStoredVariables.ElevatorControllerSockets[i]);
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
        /// Same upload as UploadAllParameters, for the controller in the selected row only. The
        /// record index is also used to pick the socket, which relies on both lists sharing one
        /// order.
        /// </summary>
        private async void UploadParameters()
        {
            AccessControlMain.Current.ShowLoading("Uploading parameters to controller, this may take a few minutes...");
            AccessControlMain.Current.IsEnabled = false;
            try
            {
                // find the index of the object reference
                int index = AccessControlStoredVariables.ElevatorControllers.FindIndex(x => x.LiftControllerID == (selectedRow.Item as LiftController).LiftControllerID);
                if (AccessControlStoredVariables.ElevatorControllers[index].isConnected == true)
                {
                    // Direction
                    List<bool> boolElements = new List<bool>();
                    for (int j = 0; j < AccessControlStoredVariables.ElevatorControllers[index].Direction.Length; j++)
                    {
                        BitArray b = new BitArray(new int[] { AccessControlStoredVariables.ElevatorControllers[index].Direction[j] });
                        b.Length = 8;
                        bool[] boolArray = new bool[b.Count];
                        b.CopyTo(boolArray, 0);
                        boolElements.AddRange(boolArray);
                    }
                    // send parameters; add all parameter into the method call with respect for all declared parameters
                    await AccessControlStoredVariables.ElevatorControllerSockets[index].SendInstructionWithResponse(Instruction.Settings.SetElevatorControllerParameter(AccessControlStoredVariables.ElevatorControllers[index].AlarmOut_InvalidCard,
                        AccessControlStoredVariables.ElevatorControllers[index].AlarmOut_InvalidTime,
                        (short)((byte)AccessControlStoredVariables.ElevatorControllers[index].FirstFloorDelay),
                        (short)((byte)AccessControlStoredVariables.ElevatorControllers[index].OpenTime),
                        AccessControlStoredVariables.ElevatorControllers[index].Duress,
                        (byte)AccessControlStoredVariables.ElevatorControllers[index].Group,
                        AccessControlStoredVariables.ElevatorControllers[index].Direct,
                        boolElements.ToArray()));

                    // upload timezones
                    await UploadTimeZoneParameters(AccessControlStoredVariables.ElevatorControllerSockets[index]);
                }
            }
            catch (Exception)
            {

            }
            AccessControlMain.Current.IsEnabled = true;
            AccessControlMain.Current.HideLoading();
        }

        /// <summary>
        /// Replaces the time zone schedules on one controller with those stored in the database for
        /// its ControllerID. The existing schedule is deleted first, then each enabled zone is
        /// added, so disabled zones end up absent from the device.
        /// </summary>
        public async Task UploadTimeZoneParameters(AccessControlSocket _elevatorController)
        {
            List<AccessControlLibrary.LiftController.TimeZone> zones = await LiftControlDatabaseManager.GetTimezonesAsync(_elevatorController.ControllerID);
            // clear timezone system from the controller
            await _elevatorController.SendInstructionWithResponse(ScheduleControl.DeleteAccessScheduleByDoor(1));
            // set zones
            for (int j = 0; j < zones.Count; j++)
            {
                // SelectedDays is a flag set, and each day is tested separately. A zone with
                // Monday and Friday set sends true for those two days only, and false for the
                // other days and for Holiday.
                if (zones[j].Enabled)
                {
                    await _elevatorController.SendInstructionWithResponse(ScheduleControl.AddElevatorAccessSchedule((byte)zones[j].TimeZoneIndex,
                                                zones[j].StartTime, // start time
                                                zones[j].EndTime, // end time
                                                ((zones[j].SelectedDays & AccessControlLibrary.LiftController.TimeZone.SelectedDay.Monday) == AccessControlLibrary.LiftController.TimeZone.SelectedDay.Monday),
                                                ((zones[j].SelectedDays & AccessControlLibrary.LiftController.TimeZone.SelectedDay.Tuesday) == AccessControlLibrary.LiftController.TimeZone.SelectedDay.Tuesday),
                                                ((zones[j].SelectedDays & AccessControlLibrary.LiftController.TimeZone.SelectedDay.Wednesday) == AccessControlLibrary.LiftController.TimeZone.SelectedDay.Wednesday),
                                                ((zones[j].SelectedDays & AccessControlLibrary.LiftController.TimeZone.SelectedDay.Thursday) == AccessControlLibrary.LiftController.TimeZone.SelectedDay.Thursday),
                                                ((zones[j].SelectedDays & AccessControlLibrary.LiftController.TimeZone.SelectedDay.Friday) == AccessControlLibrary.LiftController.TimeZone.SelectedDay.Friday),
                                                ((zones[j].SelectedDays & AccessControlLibrary.LiftController.TimeZone.SelectedDay.Saturday) == AccessControlLibrary.LiftController.TimeZone.SelectedDay.Saturday),
                                                ((zones[j].SelectedDays & AccessControlLibrary.LiftController.TimeZone.SelectedDay.Sunday) == AccessControlLibrary.LiftController.TimeZone.SelectedDay.Sunday),
                                                ((zones[j].SelectedDays & AccessControlLibrary.LiftController.TimeZone.SelectedDay.Holiday) == AccessControlLibrary.LiftController.TimeZone.SelectedDay.Holiday),
                                                (VerificationMode)zones[j].VerificationMode,
                                                zones[j].ValidDate.Date,
                                                (byte)zones[j].Group));
                    // Allow the controller to handle one instruction before initialising next one
                    await Task.Delay(100);

                }
            }
        }
        /// <summary>
        /// Disconnects every connected socket, one after another, on the thread pool. Each task is
        /// awaited before i advances, so the lambda reads the intended index. The sockets stay in
        /// the list and keep their event handlers.
        /// </summary>
        public async Task Dispose()
        {
            try
            {
                if (AccessControlStoredVariables.ElevatorControllerSockets != null && AccessControlStoredVariables.ElevatorControllerSockets.Count > 0)
                {
                    for (int i = 0; i < AccessControlStoredVariables.ElevatorControllerSockets.Count; i++)
                    {
                        await Task.Run(() =>
                        {
                            if (AccessControlStoredVariables.ElevatorControllerSockets[i] != null && AccessControlStoredVariables.ElevatorControllerSockets[i].IsConnected)
                            {
                                AccessControlStoredVariables.ElevatorControllerSockets[i].Disconnect();
                            }
                        });
                    }
                }
            }
            catch { }
        }

        private async void menuRefreshControllers_Click(object sender, RoutedEventArgs e)
        {
            // Any sync in progress is flagged to stop before the controllers are rebuilt.
            if (AccessControlStoredVariables.IsSyncing)
                AccessControlStoredVariables.IsSyncing = false;
            await RefreshControllers();
        }

        /// <summary>
        /// LoadElevatorControllers is called without update, so the existing records are kept
        /// rather than re-read from the database. Only the floors, the sockets and the connections
        /// are rebuilt. A refresh requested while one is running returns at once.
        /// </summary>
        public async Task RefreshControllers()
        {
            if (isRefreshingElevatorControllers)
                return;

            isRefreshingElevatorControllers = true;
            await LoadElevatorControllers();
            await InitialiseControllers();
            await ConnectToControllers();
            isRefreshingElevatorControllers = false;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }


        private void menuSyncTimeDate_Click(object sender, RoutedEventArgs e)
        {
            SyncTimeDate();
        }

        #endregion

        /// <summary>
        /// Sends a time sync instruction to each enabled, online controller, pairing sockets and
        /// records by index when the lists match in length. The instructions are sent one after
        /// another. With showloading false no overlay is shown and the window is not disabled
        /// first.
        /// </summary>
        internal async void SyncTimeDate(bool showloading = true)
        {
            if (showloading)
            {
                AccessControlMain.Current.ShowLoading("Syncing Time & Date");
                AccessControlMain.Current.IsEnabled = false;
            }
            try
            {
                // force syncronisation of the time and date with the devices;
                if (AccessControlStoredVariables.ElevatorControllerSockets != null && AccessControlStoredVariables.ElevatorControllerSockets.Count > 0 && AccessControlStoredVariables.ElevatorControllers != null && AccessControlStoredVariables.ElevatorControllers.Count > 0
                   && AccessControlStoredVariables.ElevatorControllerSockets.Count == AccessControlStoredVariables.ElevatorControllers.Count)
                {
                    // sync date and time to all relay controllers
                    for (int i = 0; i < AccessControlStoredVariables.ElevatorControllerSockets.Count; i++)
                    {
                        if (AccessControlStoredVariables.ElevatorControllers[i].isConnected == true && AccessControlStoredVariables.ElevatorControllers[i].Enabled)
                        {
                            await AccessControlStoredVariables.ElevatorControllerSockets[i].SendInstructionWithResponse(Instruction.Settings.SyncTime());
                        }
                    }
                }
            }
            catch { }
            // Runs after the sync loop whether or not it threw, re-enabling the main window and
            // hiding the overlay.
            AccessControlMain.Current.IsEnabled = true;
            AccessControlMain.Current.HideLoading();
        }

        private void menuBrowseUrl_Click(object sender, RoutedEventArgs e)
        {
            // Opens the controller's address as an http URL with the system's default handler.
            Process.Start("http://" + (this.selectedRow.Item as LiftController).IpAddress);
        }

        private async void menuReset_Click(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer sends the reset, and only to a controller marked online. The
            // socket is picked by the record's index.
            bool s = await AccessControlMain.Current.ShowDialogMessageBox("Reset Controller", "Are you sure you want to reset this controller? WARNING! Doing so will remove any stored values from the device.", MessageBoxButton.YesNo);
            if (s)
            {
                // find the index of the object reference
                int index = AccessControlStoredVariables.ElevatorControllers.FindIndex(x => x.LiftControllerID == (selectedRow.Item as LiftController).LiftControllerID);
                if (AccessControlStoredVariables.ElevatorControllers[index].isConnected == true)
                {
                    // send reset command
                    await AccessControlStoredVariables.ElevatorControllerSockets[index].SendInstructionWithResponse(Maintenance.Reset());
                }
            }
        }

        private async void menuRestart_Click(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer sends the restart, and only to a controller marked online. The
            // socket is picked by the same index.
            bool s = await AccessControlMain.Current.ShowDialogMessageBox("Restart Controller", "Are you sure you want to restart this controller? WARNING! The controller will restart and be offline for a few minutes.", MessageBoxButton.YesNo);
            if (s)
            {
                // find the index of the object reference
                int index = AccessControlStoredVariables.ElevatorControllers.FindIndex(x => x.LiftControllerID == (selectedRow.Item as LiftController).LiftControllerID);
                if (AccessControlStoredVariables.ElevatorControllers[index].isConnected == true)
                {
                    // send restart command
                    await AccessControlStoredVariables.ElevatorControllerSockets[index].SendInstructionWithResponse(Maintenance.Restart());
                }
            }
        }

        /// <summary>
        /// Each expander change recomputes the row heights, so the open section takes the free
        /// space.
        /// </summary>
        private void ExpControllers_Expanded(object sender, RoutedEventArgs e)
        {
            ResizeGrid();
        }

        private void ExpControllers_Collapsed(object sender, RoutedEventArgs e)
        {
            ResizeGrid();
        }

        private void ExpFloors_Expanded(object sender, RoutedEventArgs e)
        {
            ResizeGrid();
        }

        private void ExpFloors_Collapsed(object sender, RoutedEventArgs e)
        {
            ResizeGrid();
        }

        /// <summary>
        /// Shares the vertical space between the controllers row (top) and the floors row (bottom).
        /// Both open gives equal halves. Only the controllers open lets the top row fill and sizes
        /// the bottom to its content. Only the floors open does the reverse and aligns the floors
        /// expander to the top. Both closed only moves the floors expander to the bottom. The null
        /// check lets it run before both expanders are assigned.
        /// </summary>
        private void ResizeGrid()
        {
            if (expFloors != null && expControllers != null)
            {
                if (expFloors.IsExpanded && expControllers.IsExpanded)
                {
                    rdTop.Height = new GridLength(1, GridUnitType.Star);
                    rdBottom.Height = new GridLength(1, GridUnitType.Star);
                }
                else if (expFloors.IsExpanded == false && expControllers.IsExpanded == true)
                {
                    rdTop.Height = new GridLength(1, GridUnitType.Star);
                    rdBottom.Height = GridLength.Auto;
                }
                else if (expFloors.IsExpanded == true && expControllers.IsExpanded == false)
                {
                    expFloors.VerticalAlignment = VerticalAlignment.Top;
                    rdTop.Height = GridLength.Auto;
                    rdBottom.Height = new GridLength(1, GridUnitType.Star);
                }else if(expFloors.IsExpanded == false && expControllers.IsExpanded == false)
                {
                    // The row heights are left as set by the previous state. Only the alignment
                    // changes, so the collapsed floors header sits at the bottom.
                    expFloors.VerticalAlignment = VerticalAlignment.Bottom;
                }
            }
        }
    }
}
