/*
 * Shows door and lift controller events in a grid, newest first, combining stored history with
 * live batches. On Loaded, stored door and lift records are read and turned into EventDescription
 * rows. Doors, areas, controllers, event types and card holders for each row are looked up in
 * AccessControlStoredVariables, and DisplayEvents then shows the rows. Live batches arrive through
 * UploadEvents, which starts a background insert and feeds per-type queues that build the same
 * rows and may raise sound or message-box notifications. DisplayEvents drops the event ids hidden
 * by the event picker, sorts what remains and binds it to the grid. A one-second timer stops new
 * rows from pulling the grid back to the top while the user has scrolled down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AccessControlLibrary.AccessController;
using AccessControlLibrary.LiftController;
using AccessControlUI.Settings;
using VelraVia;
using VelraVia.MessageBox;
using WF = System.Windows.Forms;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for RecentEventsUserControl.xaml
    /// </summary>
    public partial class RecentEventsUserControl : UserControl
    {

        /// <summary>
        /// Cleared by HideLoading; nothing in this class sets it to true.
        /// </summary>
        public bool IsLoading { get; private set; }

        /// <summary>
        /// Static handle to the most recently constructed instance, assigned in the constructor
        /// before InitializeComponent runs.
        /// </summary>
        public static RecentEventsUserControl Current;

        /// <summary>
        /// Holds every built row, stored and live, unfiltered and in arrival order, and
        /// DisplayEvents derives the grid contents from it. The only place rows are removed is the
        /// Clear in the Loaded handler.
        /// </summary>
        public List<EventDescription> RecentEventsDesc = new List<EventDescription>();

        /// <summary>
        /// Filtered, newest-first copy that each DisplayEvents call rebuilds and binds as the
        /// grid's DataContext; ScrollTimeOut_Tick checks it before scrolling.
        /// </summary>
        private List<EventDescription> _visibleEvents = new List<EventDescription>();

        /// <summary>
        /// Event ids the event picker marks as hidden; EventPicker_LayoutChanged replaces the whole
        /// list, and DisplayEvents checks each row's EventID against it.
        /// </summary>
        private List<int> EventSuppression = new List<int>();

        /// <summary>
        /// Row under the context menu, captured when the menu opens so the copy item knows which
        /// card number to use; reset after each copy.
        /// </summary>
        private DataGridRow selectedRow;
        /// <summary>
        /// Ticks counted since the last downward scroll. It starts at 60, above the threshold of
        /// 20, so a tick that comes before any scroll restores scrolling to the top straight away.
        /// </summary>
        private int scrollTimeOutCount = 60;
        /// <summary>
        /// While false, DisplayEvents leaves the scroll position alone so incoming rows do not drag
        /// the user back to the newest event.
        /// </summary>
        private bool CanScrollToTop = true;
        private bool isLoadingColours = false;
        private DispatcherTimer scrollTimeOut;
        /// <summary>
        /// These three queues are shared by every call of the matching handler. A batch that
        /// arrives while an earlier one is still draining is appended, and whichever loop runs next
        /// takes the items.
        /// </summary>
        private List<CardSwipeEvent> tempSwipeEvents = new List<CardSwipeEvent>();
        private List<AlarmEvent> tempAlarmEvents = new List<AlarmEvent>();
        private List<EventRecord> tempElevatorEvents = new List<EventRecord>();
        /// <summary>
        /// Plays the alarm sound. IsNotificationPlaying is set when playback starts and cleared on
        /// MediaEnded, so a sound that is already playing is not started again.
        /// </summary>
        private MediaPlayer mediaPlayer = new MediaPlayer();
        private bool IsNotificationPlaying = false;
        /// <summary>
        /// Event ids counted as pending in the notification message; the message shows this list's
        /// length, and the list is cleared only when a box closes with a true result.
        /// </summary>
        private List<string> NotificationList = new List<string>();
        /// <summary>
        /// The single notification box kept on screen; each new notification closes it and opens a
        /// fresh one with the updated count.
        /// </summary>
        private SoltedexMessageBoxV2 notificationMessageBox;
        public RecentEventsUserControl()
        {
            Current = this;
            InitializeComponent();

            AccessControlLibrary.AccessController.AccessControlManager.OnCardSwipeEvent += AccessControlManager_OnCardSwipeEvent;
            AccessControlLibrary.AccessController.AccessControlManager.OnAlarmEvent += AccessControlManager_OnAlarmEvent;
            // The event-type lookup has to be filled before any row is built, because each row's
            // description and colour come from it.
            AccessControlStoredVariables.EventsLookup = AccessControlLibrary.AccessController.AccessControlManager.ListEvents();

            //---------------
            //Lift Controller
            AccessControlLibrary.LiftController.LiftControlDatabaseManager.OnRecordEvent += ElevatorControlDatabaseManager_OnRecordEvent;
            //---------------


            Loaded += RecentEventsUserControl_Loaded;
            // The one-second tick drives the scroll hold-off count. The timer is created stopped
            // and only a downward scroll starts it.
            scrollTimeOut = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            mediaPlayer.Volume = 1;
            mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
            mediaPlayer.MediaOpened += MediaPlayer_MediaOpened;
            mediaPlayer.MediaFailed += MediaPlayer_MediaFailed;
            scrollTimeOut.Tick += ScrollTimeOut_Tick;
        }

        private void MediaPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {

        }

        private void MediaPlayer_MediaOpened(object sender, EventArgs e)
        {
            
        }

        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            // Clearing the flag lets the next matching event play the sound again.
            IsNotificationPlaying = false;
        }

        private void Media_Play()
        {
            IsNotificationPlaying = true;
            mediaPlayer.Open(new Uri(@"Resources/Alarm10.wav", UriKind.RelativeOrAbsolute));
            mediaPlayer.Play();

          
        }

        private void ScrollTimeOut_Tick(object sender, EventArgs e)
        {
            // Trace: a downward scroll resets the count to 0. Ticks 1 to 20 raise it to 20 and
            // keep CanScrollToTop false, and tick 21 passes this test. So about 21 seconds after
            // the last downward scroll, the grid jumps back to the newest row and the timer stops.
            if (scrollTimeOutCount >=20)
            {
                CanScrollToTop = true;
                scrollTimeOut.Stop();

                if (_visibleEvents != null && _visibleEvents.Count > 0 && dgRecentEvents.Items.Count > 0)
                    dgRecentEvents.ScrollIntoView(dgRecentEvents.Items[0]);
            }

            else
            {
                scrollTimeOutCount++;
                CanScrollToTop = false;
            }
        }

        /// <summary>
        /// Runs without being awaited from Loaded. If the event picker already exists, it completes
        /// synchronously before the Loaded handler rebuilds the rows. Otherwise the first display
        /// is unfiltered and the hide list is applied once the picker appears.
        /// </summary>
        private async void BeginOnEventHidden()
        {
            try
            {
                // Polls every half second because the picker may be created after this control has
                // loaded.
                while (AccessControlMain.Current.EventPicker == null)
                {
                    await Task.Delay(500);
                }

                // Loaded can run many times, so the handler is detached before attaching it again,
                // which keeps exactly one subscription from this instance.
                AccessControlMain.Current.EventPicker.LayoutChanged -= EventPicker_LayoutChanged;
                AccessControlMain.Current.EventPicker.LayoutChanged += EventPicker_LayoutChanged;

                var todelete = AccessControlMain.Current.EventPicker.GetEventsToHide();
                // Applies the picker's current hide list at once instead of waiting for its next
                // layout change.
                EventPicker_LayoutChanged(null, todelete);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Copies the ids rather than keeping the picker's list, then redisplays so hidden event
        /// types disappear or reappear immediately.
        /// </summary>
        private void EventPicker_LayoutChanged(object sender, List<int> e)
        {
            EventSuppression.Clear();

            foreach (var ev in e)
            {
                EventSuppression.Add(ev);
            }

            DisplayEvents();
            HideColumns();
        }



        #region Context Menu

        private void DataGridRow_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            //Keep track of selected row to copy card.
            selectedRow = sender as DataGridRow;
            // The copy item is enabled only when the row has a non-empty card number, so lift and
            // alarm rows without a card cannot be copied.
            menuCopyCard.IsEnabled = selectedRow != null && selectedRow.Item != null && !string.IsNullOrEmpty((selectedRow.Item as EventDescription).CardNumber);

        }

        private void dgRecentEvents_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
        }

        private void CopyCardNum_MenuItem_Click(object sender, RoutedEventArgs e)
        {


            //Set selected cell content to clipboard.
            if (selectedRow != null && selectedRow.Item != null && selectedRow.Item is EventDescription)
            {
                // Keeps the text before the first bracket or space, for example "1234 [5678]"
                // gives "1234"; a plain number is copied unchanged.
                string cardNumber = (selectedRow.Item as EventDescription).CardNumber.Split(new[] { '[', ']', ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
                WF.Clipboard.SetText(cardNumber);
            }


            selectedRow = null;

        }
        #endregion

        /// <summary>
        /// Each load rebuilds the rows from storage. A source whose read throws stays null, and
        /// OrganiseStoredEvents skips it, so the grid still shows the other source.
        /// </summary>
        private async void RecentEventsUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            List<AccessControlManager.RecentEvents> recentDoorEvents = null;
            List<EventRecord> recentElevatorEvents = null;

            try
            {
                recentElevatorEvents = await LiftControlDatabaseManager.GetRecordEventsByDays(-1);
            }
            catch (Exception ex)
            {

            }
            try
            {
                recentDoorEvents = AccessControlManager.RetrieveRecentEvents(-1);
            }
            catch { }

            // Not awaited: the picker hookup runs alongside the rest of this handler.
            BeginOnEventHidden();
            

            // Loaded runs on every visit: the stored events, live ones included, replace the list.
            RecentEventsDesc.Clear();
            OrganiseStoredEvents(recentDoorEvents, recentElevatorEvents);
            DisplayEvents();

            HideColumns();
            HideLoading();
        }

        /// <summary>
        /// Converts stored door and lift records into display rows and appends them to
        /// RecentEventsDesc. Each record is built inside its own try, so one bad record is dropped
        /// without stopping the rest.
        /// </summary>
        private void OrganiseStoredEvents(List<AccessControlManager.RecentEvents> _recentDoorEvents, List<EventRecord> _recentLiftEvents)
        {
            if(_recentDoorEvents != null)
            {
                
                for (int i = 0; i < _recentDoorEvents.Count; i++)
                {
                    object _event;

                    // A stored door entry holds either kind of event; the alarm wins when both are
                    // set, and an entry with neither is skipped by both branches below.
                    if (_recentDoorEvents[i].AlarmEvent != null)
                        _event = _recentDoorEvents[i].AlarmEvent;
                    else
                        _event = _recentDoorEvents[i].CardSwipeEvent;
                    
                    Area _area = null;

                    if (_event is AlarmEvent)
                    {
                        try
                        {
                            //Get Door                           
                            Door _door = AccessControlStoredVariables.Doors.FirstOrDefault(x => x.DoorID == (_event as AlarmEvent).DoorID);

                            if (_door != null)
                            {
                                _area = AccessControlStoredVariables.Areas.FirstOrDefault(x => x.AreaID == _door.AreaID);

                            }

                            //Get Access Controller
                            var _controller = AccessControlStoredVariables.DoorControllers.FirstOrDefault(x => x.ControllerID == (_event as AlarmEvent).ControllerID);

                            //Get Event Type

                            EventType _eventType = AccessControlStoredVariables.EventsLookup.FirstOrDefault(x => x.EventID == (_event as AlarmEvent).EventID);

                            // Any lookup that misses falls back to the raw id, so an unknown door
                            // 7 shows "7". The area stays empty because it can only be found
                            // through the door.
                            var record = new EventDescription
                            {
                                Area = _area != null ? _area.Description : "",
                                Time = (_event as AlarmEvent).Time,
                                Controller = _controller != null ? _controller.Description : (_event as AlarmEvent).ControllerID.ToString(),
                                Door = _door != null ? _door.Description : (_event as AlarmEvent).DoorID.ToString(),
                                Event = _eventType != null ? _eventType.Description : (_event as AlarmEvent).EventID.ToString(),
                                Color = _eventType != null && _eventType.Colour != null ? _eventType.Colour.ToArray() : new byte[4],
                                EventID = (_event as AlarmEvent).EventID,
                            };

                            // Door descriptions may contain line breaks, which are replaced with
                            // spaces so each row stays on one line.
                            record.Door = record.Door.Replace("\r", " ");
                            record.Door = record.Door.Replace("\n", " ");
                            RecentEventsDesc.Add(record);
                        }
                        catch (Exception ex)
                        {

                        }
                    }

                    else if (_event is CardSwipeEvent)
                    {
                        try
                        {
                            //Get Door                           
                            Door _door = AccessControlStoredVariables.Doors.FirstOrDefault(x => x.DoorID == (_event as CardSwipeEvent).DoorID);

                            if (_door != null)
                            {
                                _area = AccessControlStoredVariables.Areas.FirstOrDefault(x => x.AreaID == _door.AreaID);

                            }

                            //Get Access Controller
                            var _controller = AccessControlStoredVariables.DoorControllers.FirstOrDefault(x => x.ControllerID == (_event as CardSwipeEvent).ControllerID);

                            //Get Event Type
                            EventType _eventType = AccessControlStoredVariables.EventsLookup.FirstOrDefault(x => x.EventID == (_event as CardSwipeEvent).EventID);

                            //Get User by card number
                            AccessControlLibrary.AccessController.UserAccess user = null;
                            // The card holder is found through the stored card list; an unknown
                            // card leaves the name empty while the number is still shown.
                            var card = AccessControlStoredVariables.Cards.FirstOrDefault(x => x.CardNumber == (_event as CardSwipeEvent).CardNumber);
                            if (card != null)
                            {
                                user = AccessControlStoredVariables.CardHolders.FirstOrDefault(u => u.UserID == card.UserID);
                            }

                            var record = new EventDescription
                            {
                                Area = _area != null ? _area.Description : "",
                                Time = (_event as CardSwipeEvent).Time,
                                Controller = _controller != null ? _controller.Description : "Access Controller ID: " + (_event as CardSwipeEvent).ControllerID.ToString(),
                                Door = _door != null ? _door.Description : (_event as CardSwipeEvent).DoorID.ToString(),
                                Event = _eventType != null ? _eventType.Description : (_event as CardSwipeEvent).EventID.ToString(),
                                CardNumber = ((_event as CardSwipeEvent).CardNumber).ToString(),
                                Name = user != null ? string.Format("{0} {1}", user.Firstname, user.Surname) : "",
                                Color = _eventType != null && _eventType.Colour != null ? _eventType.Colour.ToArray() : new byte[4],
                                EventID = (_event as CardSwipeEvent).EventID
                            };


                            record.Door = record.Door.Replace("\r", " ");
                            record.Door = record.Door.Replace("\n", " ");

                            RecentEventsDesc.Add(record);
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
            }

            // Lift rows carry no door or area; the controller, event type and card holder are
            // resolved the same way as for door swipes.
            if (_recentLiftEvents != null)
            {
                for (int i = 0; i < _recentLiftEvents.Count; i++)
                {
                    try
                    {
                        var _floor = AccessControlStoredVariables.Floors.FirstOrDefault(x => x.LiftControllerID == _recentLiftEvents[i].LiftControllerID && x.FloorNumber == _recentLiftEvents[i].FloorID);
                        LiftController _controller = AccessControlStoredVariables.ElevatorControllers.FirstOrDefault(x => x.LiftControllerID == _recentLiftEvents[i].LiftControllerID);
                        EventType _eventType = AccessControlStoredVariables.EventsLookup.FirstOrDefault(x => x.EventID == _recentLiftEvents[i].EventID);

                        //Get User by card number
                        UserAccess user = null;
                        var card = AccessControlStoredVariables.Cards.FirstOrDefault(x => x.CardNumber == _recentLiftEvents[i].CardNumber);
                        if (card != null)
                        {
                            user = AccessControlStoredVariables.CardHolders.FirstOrDefault(u => u.UserID == card.UserID);
                        }

                        EventDescription record = new EventDescription
                        {
                            Time = _recentLiftEvents[i].Time,

                            Controller = _controller != null ? _controller.Description : "Elevator Controller ID: " + _recentLiftEvents[i].LiftControllerID.ToString(),

                            Event = _eventType != null ? _eventType.Description : _recentLiftEvents[i].EventID.ToString(),
                            CardNumber = _recentLiftEvents[i].CardNumber <= 0 ? "" : _recentLiftEvents[i].CardNumber.ToString(),
                            Name = user != null ? string.Format("{0} {1}", user.Firstname, user.Surname) : "",


                            Color = _eventType != null && _eventType.Colour != null ? _eventType.Colour.ToArray() : new byte[] { System.Windows.Media.Colors.Transparent.A, System.Windows.Media.Colors.Transparent.R, System.Windows.Media.Colors.Transparent.B, System.Windows.Media.Colors.Transparent.G },
                            EventID = _recentLiftEvents[i].EventID
                        };
                        RecentEventsDesc.Add(record);
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
        }



        //This is the position to upload events because this is an Event Subscriber.
        public void UploadEvents(object events)
        {
            if (events == null) return;

            // Each list is saved on a background task and shown at once, so it appears on screen
            // before the insert completes, and it still appears if the insert fails. The insert
            // takes its own copy: callers clear their list as soon as this returns.
            if (events is List<AlarmEvent>)
            {
                var alarms = new List<AlarmEvent>(events as List<AlarmEvent>);
                Task.Run(() => AccessControlLibrary.AccessController.AccessControlManager.InsertAlarmEvent(alarms));
                // The original list is passed as the sender. The handler copies it into its queue
                // before its first await, so the caller clearing the list afterwards does not lose
                // the displayed rows.
                OnAlarmEvent(events, null);
            }
            else if (events is List<CardSwipeEvent>)
            {
                var swipes = new List<CardSwipeEvent>(events as List<CardSwipeEvent>);
                Task.Run(() => AccessControlLibrary.AccessController.AccessControlManager.InsertCardSwipeEvent(swipes));
                OnCardSwipeEvent(events, null);
            }
            else if (events is List<EventRecord>)
            {
                var records = new List<EventRecord>(events as List<EventRecord>);
                Task.Run(() => AccessControlLibrary.LiftController.LiftControlDatabaseManager.InsertRecordEvent(records));
                OnRecordEvent(events, null);
            }
            // Reapplies the column visibility for the current login after every batch.
            HideColumns();
        }

        #region Hide Columns

        /// <summary>
        /// Runs through Dispatcher.Invoke, so it can be called from any thread, and it expects the
        /// grid to have at least two columns.
        /// </summary>
        public void HideColumns()
        {
            if (dgRecentEvents == null)
                return;

            //Hide When User
            this.Dispatcher.Invoke(() =>
            {
                // Column 1 is hidden for AuthUser.User logins and shown for any other login. Each
                // branch assigns only when the state differs, and a collapsed column stays
                // collapsed.
                if (AccessControlStoredVariables.UserLogin == AuthUser.User)
                {
                    if (dgRecentEvents.Columns[1].Visibility != Visibility.Collapsed)
                        dgRecentEvents.Columns[1].Visibility = Visibility.Hidden;
                }
                else
                {
                    if (dgRecentEvents.Columns[1].Visibility != Visibility.Visible)
                        dgRecentEvents.Columns[1].Visibility = Visibility.Visible;
                }
            });
        }
        #endregion

        /// <summary>
        /// Drains the shared alarm queue one item at a time, builds a row for each item, raises
        /// notifications, then redisplays the grid.
        /// </summary>
        private async void OnAlarmEvent(object sender, EventArgs e)
        {
            if (sender is List<AlarmEvent>)
            {
                List<AlarmEvent> events = sender as List<AlarmEvent>;
                try
                {
                    // Happens before the first await, so the caller's list is already copied by
                    // the time UploadEvents returns.
                    tempAlarmEvents.AddRange(events);
                }
                catch (Exception ex)
                {

                }

                while (tempAlarmEvents.Count > 0)
                {
                    try
                    {
                        Area _area = null;
                        var _event = tempAlarmEvents[0];
                        // The item is taken off the queue first, so a null entry or a record that
                        // fails to build is dropped and the loop moves on.
                        tempAlarmEvents.RemoveAt(0);

                        if (_event != null)
                        {
                            //Get Door
                            Door _door = AccessControlStoredVariables.Doors.Find(x => x?.DoorID == _event?.DoorID);

                            if (_door != null)
                            {
                                _area = AccessControlStoredVariables.Areas.FirstOrDefault(x => x.AreaID == _door.AreaID);

                            }

                            //Get Access Controller
                            var _controller = AccessControlStoredVariables.DoorControllers.Find(x => x.ControllerID == (_event as AlarmEvent).ControllerID);

                            //Get Event Type
                            EventType _eventType = AccessControlStoredVariables.EventsLookup.Find(x => x.EventID == (_event as AlarmEvent).EventID);

                            var record = new EventDescription
                            {
                                Area = _area != null ? _area.Description : "",
                                Time = (_event as AlarmEvent).Time,
                                Controller = _controller != null ? _controller.Description : (_event as AlarmEvent).ControllerID.ToString(),
                                Door = _door != null ? _door.Description : (_event as AlarmEvent).DoorID.ToString(),
                                Event = _eventType != null ? _eventType.Description : (_event as AlarmEvent).EventID.ToString(),
                                Color = _eventType != null && _eventType.Colour != null ? _eventType.Colour.ToArray() : new byte[4],
                                EventID = (_event as AlarmEvent).EventID
                            };

                            record.Door = record.Door.Replace("\r", " ");
                            record.Door = record.Door.Replace("\n", " ");
                            RecentEventsDesc.Add(record);

                            // Called once per built row, so a batch of several matching alarms
                            // grows the pending count by several.
                            DoNotification(record.EventID);
                        }
                    }
                    catch (Exception er)
                    {
                        Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), er);
                    }
                    // Yields after each item so a large batch does not hold the caller for the
                    // whole drain.
                    await Task.Delay(1);

                }
            }
            // Runs once per call after the queue is empty, and also when the sender is not an
            // alarm list.
            DisplayEvents();
        }

        /// <summary>
        /// Lift counterpart of the alarm handler. Here the whole drain sits in one try: an
        /// exception outside the inner try ends this call's loop, and the remaining items stay
        /// queued for the next call.
        /// </summary>
        private async void OnRecordEvent(object sender, EventArgs e)
        {
            if (sender is List<EventRecord>)
            {
                try
                {

                    var events = sender as List<EventRecord>;
                    tempElevatorEvents.AddRange(events);

                    while (tempElevatorEvents.Count > 0)
                    {
                        var _event = tempElevatorEvents[0];
                        tempElevatorEvents.RemoveAt(0);

                        if (_event != null)
                        {
                            var _floor = AccessControlStoredVariables.Floors.Find(x => x.LiftControllerID == _event.LiftControllerID && x.FloorNumber == _event.FloorID);
                            var _controller = AccessControlStoredVariables.ElevatorControllers.Find(x => x.LiftControllerID == _event.LiftControllerID);
                            EventType _eventType = AccessControlStoredVariables.EventsLookup.Find(x => x.EventID == _event.EventID);
                            // Live lift events resolve the holder through UserAccessByCard, while
                            // stored events use the cached card and holder lists.
                            UserAccess user = AccessControlManager.UserAccessByCard(_event.CardNumber);

                            try
                            {
                                // Unlike stored lift rows, a card number of zero or less is shown
                                // as its digits here, and a missing controller shows the bare id
                                // without a prefix.
                                EventDescription record = new EventDescription
                                {
                                    Time = _event.Time,
                                    Controller = _controller != null ? _controller.Description : _event.LiftControllerID.ToString(),
                                    Event = _eventType != null ? _eventType.Description : _event.EventID.ToString(),
                                    CardNumber = _event.CardNumber.ToString(),
                                    Name = user != null ? string.Format("{0} {1}", user.Firstname, user.Surname) : "",

                                    Color = _eventType != null && _eventType.Colour != null ? _eventType.Colour.ToArray() : new byte[4],
                                    EventID = _event.EventID
                                };
                                // Door is never set for lift rows, so the null-conditional keeps
                                // it null instead of throwing.
                                record.Door = record.Door?.Replace("\r", " ");
                                record.Door = record.Door?.Replace("\n", " ");
                                RecentEventsDesc.Add(record);

                                DoNotification(record.EventID);
                            }
                            catch (Exception ex)
                            {

                            }
                        }
                        await Task.Delay(1);
                    }
                }
                catch { }
            }

            DisplayEvents();
        }

        /// <summary>
        /// Card-swipe counterpart of the alarm handler; the queue items, lookups and notifications
        /// follow the same order.
        /// </summary>
        private async void OnCardSwipeEvent(object sender, EventArgs e)
        {
            if (sender is List<CardSwipeEvent>)
            {
                List<CardSwipeEvent> cardSwipeEvents = sender as List<CardSwipeEvent>;

                try
                {
                    tempSwipeEvents.AddRange(cardSwipeEvents);
                }
                catch (Exception ex)
                {

                }

                while (tempSwipeEvents.Count > 0)
                {
                    // The outer try logs failures in the lookups; the inner try logs failures
                    // while building the row. Both let the loop continue with the next item.
                    try
                    {
                        var _event = tempSwipeEvents[0];
                        tempSwipeEvents.RemoveAt(0);
                        Area _area = null;

                        if (_event != null)
                        {
                            //Get Door
                            Door _door = AccessControlStoredVariables.Doors.Find(x => x?.DoorID == _event?.DoorID);

                            if (_door != null)
                            {
                                _area = AccessControlStoredVariables.Areas.FirstOrDefault(x => x.AreaID == _door.AreaID);
                            }

                            //Get Access Controller
                            var _controller = AccessControlStoredVariables.DoorControllers.Find(x => x.ControllerID == (_event as CardSwipeEvent).ControllerID);

                            //Get Event Type
                            EventType _eventType = AccessControlStoredVariables.EventsLookup.Find(x => x.EventID == (_event as CardSwipeEvent).EventID);

                            //Get User by card number
                            UserAccess user = AccessControlManager.UserAccessByCard((_event as CardSwipeEvent).CardNumber);

                            try
                            {
                                var record = new EventDescription
                                {
                                    Area = _area != null ? _area.Description : "",
                                    Time = (_event as CardSwipeEvent).Time,
                                    Controller = _controller != null ? _controller.Description : (_event as CardSwipeEvent).ControllerID.ToString(),
                                    Door = _door != null ? _door.Description : (_event as CardSwipeEvent).DoorID.ToString(),
                                    Event = _eventType != null ? _eventType.Description : (_event as CardSwipeEvent).EventID.ToString(),
                                    CardNumber = ((_event as CardSwipeEvent).CardNumber).ToString(),
                                    Name = user != null ? string.Format("{0} {1}", user.Firstname, user.Surname) : "",

                                    Color = _eventType != null && _eventType.Colour != null ? _eventType.Colour.ToArray() : new byte[4],
                                    EventID = (_event as CardSwipeEvent).EventID
                                };


                                record.Door = record.Door.Replace("\r", " ");
                                record.Door = record.Door.Replace("\n", " ");
                                RecentEventsDesc.Add(record);

                                DoNotification(record.EventID);
                            }
                            catch (Exception er)
                            {
                                Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), er);
                            }
                        }

                    }
                    catch (Exception er)
                    {
                        Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), er);
                    }

                    await Task.Delay(1);
                }
            }

            DisplayEvents();
        }

        //load notification for card swipe / alarm event
        public void DoNotification(int eventId)
        {
            try
            {
                // Notifications fire only when they are enabled globally and this event id is
                // listed in the configured alarm notifications.
                if (AppSettings.Config.Layout.EnableAlarmNotifications && AppSettings.Config.Layout.AlarmNotifications.Contains(eventId.ToString()))
                {
                    // Sound is skipped while a previous alert is still playing, so overlapping
                    // events produce one sound.
                    if (AppSettings.Config.Layout.EnableAudibleAlarmNotifications && !IsNotificationPlaying)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            Media_Play();
                        });
                    }

                    if (AppSettings.Config.Layout.EnableVisualAlarmNotifications)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            // The old box is closed before the id is added, so only one
                            // notification window is ever open from here.
                            notificationMessageBox?.Close();
                            NotificationList.Add(eventId.ToString());
                            // Example: with two unacknowledged ids, the text reads "There are 2
                            // pending notification alerts."; with one, it reads "is".
                            notificationMessageBox = new SoltedexMessageBoxV2("Access Control Alarm Notification", string.Format("There {1} {0} pending notification alerts.", NotificationList.Count, NotificationList.Count > 1 ? "are" : "is"), MessageBoxOption.OK, 0.8);

                            notificationMessageBox.Closing += NotificationMessageBox_Closing;
                            notificationMessageBox.Show();
                            notificationMessageBox.Activate();

                           
                            
                        });
                    }
                }
              

            }
            catch (Exception er)
            {

            }
        }

        /// <summary>
        /// Pending ids are cleared only when the closing box reports a true result. Any other close
        /// keeps them, so the next notification shows a higher count.
        /// </summary>
        private void NotificationMessageBox_Closing(object sender, CancelEventArgs e)
        {
            if (sender is SoltedexMessageBoxV2)
            {
                if ((sender as SoltedexMessageBoxV2).MessageBoxResult == true)
                {
                    NotificationList.Clear();
                }
            }
            

        }

        // here events are added to the list view
        public void DisplayEvents()
        {
            try
            {
                // A new list is built and bound on every call; RecentEventsDesc itself is never
                // reordered or filtered.
                _visibleEvents = new List<EventDescription>();

                //Populate Visible Events List
                foreach (var _event in RecentEventsDesc)
                {
                    //Remove Event Based on preferences;
                    if (!EventSuppression.Contains(_event.EventID))
                    {
                        _visibleEvents.Add(_event);
                    }
                }

                //Order visible events
                _visibleEvents = _visibleEvents.OrderBy(o => o?.Time).ToList();

                _visibleEvents.Reverse();

                // Binding and scrolling happen through the dispatcher, so the handlers may call
                // this from any thread.
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        dgRecentEvents.DataContext = _visibleEvents;
                    }
                    catch (Exception er)
                    {

                    }
                    // The grid jumps to the newest row only while no scroll hold-off is running.
                    if (_visibleEvents != null && _visibleEvents.Count > 0 && dgRecentEvents.Items.Count > 0 && CanScrollToTop)
                    {
                        try
                        {
                            dgRecentEvents.ScrollIntoView(dgRecentEvents.Items[0]);
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                });

            }
            catch (Exception er)
            {

            }

        }

        private void AccessControlManager_OnCardSwipeEvent(object sender, EventArgs e)
        {
        }

        private void AccessControlManager_OnAlarmEvent(object sender, EventArgs e)
        {
        }

        #region Lift Controller
        private void ElevatorControlDatabaseManager_OnRecordEvent(object sender, EventArgs e)
        {
        }
        #endregion

        /// <summary>
        /// Returns the generated row containers for the grid's DataContext items. Items without a
        /// realised container, for example rows scrolled out of a virtualised view, are skipped,
        /// and a missing grid or data context yields null elements.
        /// </summary>
        public IEnumerable<DataGridRow> GetDataGridRows(DataGrid grid)
        {
            if (grid == null) yield return null;
            if (grid?.DataContext == null) yield return null;

            var itemsSource = grid.DataContext as System.Collections.IEnumerable;
            if (itemsSource == null) yield return null;

            if (itemsSource != null)
                foreach (var item in itemsSource)
                {
                    var row = grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                    if (row != null) yield return row;
                }
        }

        private void dgRecentEvents_Scroll(object sender, ScrollEventArgs e)
        {
        }

        private void dgRecentEvents_MouseWheel(object sender, MouseWheelEventArgs e)
        {

        }

        private void dgRecentEvents_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {

            // Any downward movement restarts the hold-off from zero, so continued scrolling keeps
            // delaying the return to the top.
            if(e.VerticalChange > 0)
            {
                scrollTimeOutCount = 0;
                scrollTimeOut.Start();
            }

            // Reaching the top stops the countdown; CanScrollToTop keeps whatever value the last
            // tick gave it.
            if(e.VerticalOffset == 0)
            {
                scrollTimeOut.Stop();
            }
           
        }

        /// <summary>
        /// One grid row. Text fields are already formatted for display; Color and EventID drive the
        /// row colour, filtering and notifications.
        /// </summary>
        public class EventDescription
        {
            public DateTime Time { get; set; }

            public string Event { get; set; }

            public string Controller { get; set; }

            public string Door { get; set; }

            public string Area { get; set; }

            public string CardNumber { get; set; }

            public string Name { get; set; }

            /// <summary>
            /// Colour bytes in ARGB order taken from the event type; at least four bytes are
            /// expected because ColorBrush reads indexes 0 to 3.
            /// </summary>
            public byte[] Color { get; set; }

            public SolidColorBrush ColorBrush
            {
                get
                {
                    // All-zero bytes give a fully transparent brush. Otherwise the stored alpha is
                    // ignored and forced to 128, so {255, 200, 0, 0} becomes half-transparent red.
                    if (Color.All(c => c == 0))
                        return new SolidColorBrush(System.Windows.Media.Color.FromArgb(Color[0], Color[1], Color[2], Color[3]));
                    else
                        return new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, Color[1], Color[2], Color[3]));
                }
            }

            /// <summary>
            /// Raw event id, used for suppression in DisplayEvents and for matching notifications.
            /// </summary>
            internal int EventID { get; set; }
        }

        public void ShowLoading()
        {
        }

        public void HideLoading()
        {
            // Runs through the dispatcher, so the Loaded handler can call it after its awaits.
            this.Dispatcher.Invoke(() =>
            {
            IsLoading = false;
                // The overlay is hidden and its animation stopped only if it is not already
                // collapsed.
                if (loadingBg.Visibility != Visibility.Collapsed)
                {
                    loadingControl.Stop();

                    loadingBg.Visibility = Visibility.Hidden;
                }
            });
        }
    }
}
