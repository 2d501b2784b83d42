/*
 * Stores and manages an access-control system in SQL Server through LINQ to SQL: controllers,
 * their numbered doors and per-door time zones, areas, users and categories, cards, access groups,
 * per-controller door access levels, and alarm and card-swipe logs. Each data method builds a
 * fresh DynamicAccessControlDataClassesDataContext, which copies the shared static connection
 * builder into its connection after forcing the catalog to AccessController. SetConnectionString
 * replaces that builder only after a test query succeeds, so it has to succeed before other calls
 * if the default local database is not wanted. Creation cascades from AddController through
 * AddDoor to AddTimeZone, and deletion cascades through DeleteDoor and DeleteTimeZone, each step
 * in its own context. Most write methods catch failures and return null or false, while the plain
 * list methods let exceptions reach the caller; door, alarm and swipe writes are announced through
 * static events.
 */
using VelraVia;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace AccessControlLibrary.AccessController
{
    public static partial class AccessControlManager
    {
        /// <summary>
        /// Shared by every data context this class creates. It starts as a local SQL Express
        /// connection to the AccessController catalog using integrated security. It is replaced
        /// only by SetConnectionString, and only after the new string has passed a live test query.
        /// </summary>
        private static SqlConnectionStringBuilder _ConnectionString = new SqlConnectionStringBuilder(@"data source=localhost\SQLEXPRESS;initial catalog=AccessController;integrated security=True;");

        /// <summary>
        /// Read-only from outside. SetConnectionString writes the backing field directly rather
        /// than going through the private setter.
        /// </summary>
        public static SqlConnectionStringBuilder ConnectionString
        {
            get { return _ConnectionString; }
            private set { _ConnectionString = value; }
        }

        /// <summary>
        /// Every method here constructs this context instead of its base class. The connection
        /// string left by the base constructor is then overwritten with the shared builder's, so
        /// all queries go to the configured database.
        /// </summary>
        public class DynamicAccessControlDataClassesDataContext : AccessControlDataClassesDataContext
        {
            /// <summary>
            /// Runs after base(). It throws before any query if the builder or its string is null.
            /// Otherwise it first sets InitialCatalog on the shared builder itself, so every later
            /// context, and anything reading ConnectionString, uses the AccessController catalog
            /// even if SetConnectionString stored another one.
            /// </summary>
            public DynamicAccessControlDataClassesDataContext() : base()
            {
                if (ConnectionString != null && ConnectionString.ConnectionString != null)
                {
                    ConnectionString.InitialCatalog = @"AccessController";
                    Connection.ConnectionString = _ConnectionString.ConnectionString;
                }
                else
                    throw new Exception("No ConnectionString for AccessController Database was provided!");
            }
        }

        /// <summary>
        /// Tests a candidate string end to end before adopting it: it parses the string into a
        /// builder, opens a connection and runs SELECT 1. Any step that throws, such as an unknown
        /// keyword in the builder constructor or a failed login, is caught. The message is written
        /// to the console, false is returned and the previous string stays in use. Null or empty
        /// input returns false without trying anything.
        /// </summary>
        internal static async Task<bool> SetConnectionString(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return false;
            try
            {
                var conString = new SqlConnectionStringBuilder(connectionString);
                Console.WriteLine("Connecting to: {0}", conString.DataSource);
                using (var connection = new SqlConnection(conString.ConnectionString))
                {
                    var query = "SELECT 1";
                    Console.WriteLine("Executing: {0}", query);
                    var command = new SqlCommand(query, connection);
                    // The open happens before the query runs, and the using block closes the
                    // connection whether the query succeeds or throws.
                    await connection.OpenAsync();
                    Console.WriteLine("SQL Connection successful.");
                    await command.ExecuteScalarAsync();
                    Console.WriteLine("SQL Query execution successful.");
                    // Reached only after both the open and the scalar query succeeded. Every
                    // context built from now on uses this builder, with its catalog then forced to
                    // AccessController.
                    _ConnectionString = new SqlConnectionStringBuilder(conString.ConnectionString);
                    return true;
                }
            }catch (Exception ex)
            {
                Console.WriteLine("Failure: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// In the methods here, OnDoorChanged, OnCardSwipeEvent and OnAlarmEvent are raised only
        /// after SubmitChanges has committed. The sender is the affected entity, a list of
        /// entities, or null for a deleted door, and the EventArgs is empty. Handlers run
        /// synchronously on the calling thread before the method returns.
        /// </summary>
        public static event EventHandler OnDoorChanged;
        public static event EventHandler OnUserEvent;
        public static event EventHandler OnCardSwipeEvent;
        public static event EventHandler OnAlarmEvent;

        #region Events

        /// <summary>
        /// Returns every EventType row. Unlike most methods here, a failure is not swallowed. The
        /// original exception goes to Helpers.DebugErrorsToLogFile and a new Exception with the
        /// same message is thrown to the caller.
        /// </summary>
        public static List<EventType> ListEvents()
        {
            var db = new DynamicAccessControlDataClassesDataContext();
            try
            {
                var list = db.EventTypes.ToList();
                db.Connection.Close();
                return list;
            }
            catch (Exception ex)
            {
                db.Connection.Close();
                Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex, null);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// One slot of the merged timeline built by RetrieveRecentEvents. Exactly one of the two
        /// properties is set and the other stays null, so readers must test which one is present.
        /// </summary>
        public class RecentEvents
        {
            public AlarmEvent AlarmEvent { get; set; }
            public CardSwipeEvent CardSwipeEvent { get; set; }
        }

        /// <summary>
        /// Collects alarm and swipe events whose Time is at or after today's local midnight shifted
        /// by days, and returns them oldest first. Example: days = -7 gives everything from
        /// midnight seven days before today onward, and days = 0 gives everything from today's
        /// midnight on. The context is built before the try, so a missing connection string still
        /// throws.
        /// </summary>
        public static List<RecentEvents> RetrieveRecentEvents(int days)
        {
            var db = new DynamicAccessControlDataClassesDataContext();
            try
            {
                var list = new List<RecentEvents>();
                var since = DateTime.Now.Date.AddDays(days);

                var alarms = db.AlarmEvents.Where(r => r.Time >= since).OrderBy(r => r.Time).ToList();
                var cards = db.CardSwipeEvents.Where(r => r.Time >= since).OrderBy(r => r.Time).ToList();

                // The loop runs exactly once per fetched event, and each pass consumes one event
                // from one list, so both indexes finish at their list counts.
                var amount = alarms.Count + cards.Count;
                int alarmsCount = 0;
                int cardsCount = 0;
                // Two-way merge of the alarm and swipe lists into one list ordered by Time, each
                // entry holding exactly one of the two events; both queries are ordered by Time.
                for (int i = 0; i < amount; i++)
                {
                    RecentEvents entry = new RecentEvents();

                    // While both lists still have events, the earlier Time wins, and on equal
                    // times the swipe goes first. Example: alarms at 1 and 4 with swipes at 2 and
                    // 4 produce alarm 1, swipe 2, swipe 4, alarm 4.
                    if (alarmsCount != alarms.Count && cardsCount != cards.Count)
                    {
                        if (alarms[alarmsCount].Time < cards[cardsCount].Time)
                        {
                            entry.AlarmEvent = alarms[alarmsCount];
                            alarmsCount++;
                        }
                        else
                        {
                            entry.CardSwipeEvent = cards[cardsCount];
                            cardsCount++;
                        }
                    }
                    else
                    {
                        // One list is exhausted here, so the rest of the other list is appended in
                        // order. The loop bound guarantees that list still has an element.
                        if (alarmsCount != alarms.Count)
                        {
                            entry.AlarmEvent = alarms[alarmsCount];
                            alarmsCount++;
                        }
                        else
                        {
                            entry.CardSwipeEvent = cards[cardsCount];
                            cardsCount++;
                        }
                    }

                    list.Add(entry);
                }

                db.Connection.Close();
                return list;
            }
            catch
            {
                // Errors in the queries or the merge become a null result rather than an
                // exception, so callers must check for null.
                db.Connection.Close();
                return null;
            }
        }
        #endregion Events
        #region CardSwipeEvent

        /// <summary>
        /// Builds a swipe record from the raw values, commits it, then raises OnCardSwipeEvent with
        /// the new CardSwipeEvent as sender. Failures go to Helpers.DebugErrorsToLogFile and Debug
        /// output and return null.
        /// </summary>
        public static CardSwipeEvent InsertCardSwipeEvent(int controllerId, int doorId, int cardNumber, int eventId, DateTime time)
        {
            var db = new DynamicAccessControlDataClassesDataContext();
            try
            {
                var swipeEvent = new CardSwipeEvent()
                {
                    CardNumber = cardNumber,
                    ControllerID = controllerId,
                    DoorID = doorId,
                    EventID = eventId,
                    Time = time
                };

                db.CardSwipeEvents.InsertOnSubmit(swipeEvent);
                db.SubmitChanges();
                OnCardSwipeEvent?.Invoke(swipeEvent, new EventArgs());

                db.Connection.Close();
                return swipeEvent;
            }
            catch (Exception ex)
            {
                db.Connection.Close();
                Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex, null);
                Debug.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Batch form. All rows are queued and committed in one SubmitChanges, and OnCardSwipeEvent
        /// fires once with the whole List&lt;CardSwipeEvent&gt; as sender. Handlers must therefore
        /// check whether the sender is a single event or a list. The same list instance is
        /// returned, or null on failure.
        /// </summary>
        public static List<CardSwipeEvent> InsertCardSwipeEvent(List<CardSwipeEvent> swipeEvents)
        {
            var db = new DynamicAccessControlDataClassesDataContext();
            try
            {
                db.CardSwipeEvents.InsertAllOnSubmit(swipeEvents);
                db.SubmitChanges();
                OnCardSwipeEvent?.Invoke(swipeEvents, new EventArgs());

                db.Connection.Close();
                return swipeEvents;
            }
            catch (Exception ex)
            {
                db.Connection.Close();
                Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex, null);
                Debug.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// No try block, so exceptions from the context or the query reach the caller. Rows come
        /// back in whatever order the database returns them.
        /// </summary>
        public static List<CardSwipeEvent> ListCardSwipeEvents()
        {
            var db = new DynamicAccessControlDataClassesDataContext();
            var list = db.CardSwipeEvents.ToList();
            db.Connection.Close();
            return list;
        }

        /// <summary>
        /// Uses the same cutoff as RetrieveRecentEvents: today's local midnight plus days, so
        /// negative values look back. Unlike that method, the result is not sorted and errors are
        /// not caught.
        /// </summary>
        public static List<CardSwipeEvent> ListCardSwipeEventsByDays(int days)
        {
            var db = new DynamicAccessControlDataClassesDataContext();
            var since = DateTime.Now.Date.AddDays(days);

            var list = db.CardSwipeEvents.Where(r => r.Time >= since).ToList();
            db.Connection.Close();
            return list;
        }

        #endregion CardSwipeEvent
        #region AlarmEvent

        /// <summary>
        /// doorId is nullable, so an alarm can be stored against a controller with no door. The row
        /// is committed first, then OnAlarmEvent is raised with the AlarmEvent as sender. Any
        /// exception yields null with nothing logged.
        /// </summary>
        public static AlarmEvent InsertAlarmEvent(int controllerId, int? doorId, int eventId, DateTime time)
        {
            var db = new DynamicAccessControlDataClassesDataContext();
            try
            {
                var alarmEvent = new AlarmEvent()
                {
                    ControllerID = controllerId,
                    DoorID = doorId,
                    EventID = eventId,
                    Time = time
                };

                db.AlarmEvents.InsertOnSubmit(alarmEvent);
                db.SubmitChanges();
                OnAlarmEvent?.Invoke(alarmEvent, new EventArgs());

                db.Connection.Close();
                return alarmEvent;
            }
            catch
            {
                db.Connection.Close();
                return null;
            }
        }

        /// <summary>
        /// Batch counterpart with one commit for all rows and one OnAlarmEvent call whose sender is
        /// the List&lt;AlarmEvent&gt;. Failures return null without logging.
        /// </summary>
        public static List<AlarmEvent> InsertAlarmEvent(List<AlarmEvent> alarmEvents)
        {
            var db = new DynamicAccessControlDataClassesDataContext();
            try
            {
                db.AlarmEvents.InsertAllOnSubmit(alarmEvents);
                db.SubmitChanges();
                OnAlarmEvent?.Invoke(alarmEvents, new EventArgs());

                db.Connection.Close();
                return alarmEvents;
            }
            catch (Exception)
            {
                db.Connection.Close();
                return null;
            }
        }
        /// <summary>
        /// Unfiltered, unsorted read of all alarm rows; exceptions propagate.
        /// </summary>
        public static List<AlarmEvent> ListAlarmEvents()
        {
            var db = new DynamicAccessControlDataClassesDataContext();
            var list = db.AlarmEvents.ToList();
            db.Connection.Close();
            return list;
        }

        /// <summary>
        /// The cutoff is today's local midnight plus days, so -1 returns alarms since the start of
        /// yesterday. Order is left to the database, and exceptions propagate.
        /// </summary>
        public static List<AlarmEvent> ListAlarmEventsByDays(int days)
        {
            var db = new DynamicAccessControlDataClassesDataContext();
            var since = DateTime.Now.Date.AddDays(days);

            var list = db.AlarmEvents.Where(r => r.Time >= since).ToList();
            db.Connection.Close();
            return list;
        }

        #endregion AlarmEvent
        #region Areas

        /// <summary>
        /// Inserts an area holding only a description and returns the committed entity, or null if
        /// building the context or the commit fails.
        /// </summary>
        public static Area AddArea(string description)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();

                var area = new Area() { Description = description };
                db.Areas.InsertOnSubmit(area);
                db.SubmitChanges();

                return area;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only Description is copied from the argument. An AreaID with no row leaves _area null,
        /// so the assignment throws and the catch returns null, the same result as a database
        /// failure.
        /// </summary>
        public static Area UpdateArea(Area area)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _area = db.Areas.FirstOrDefault(x => x.AreaID == area.AreaID);
                _area.Description = area.Description;
                db.SubmitChanges();

                return _area;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes the area row, then in a second commit sets AreaID to null on every door that
        /// referenced it, so those doors become unassigned rather than deleted. An unknown AreaID
        /// passes null to DeleteOnSubmit, which throws, and the method returns false.
        /// </summary>
        public static bool DeleteArea(Area area)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _area = db.Areas.FirstOrDefault(x => x.AreaID == area.AreaID);
                db.Areas.DeleteOnSubmit(_area);
                db.SubmitChanges();

                // Queried on the same context after the first commit, matching on the argument's
                // AreaID. All cleared doors are saved together.
                var doors = db.Doors.Where(x => x.AreaID == area.AreaID).ToList();
                if (doors != null)
                {
                    for (int i = 0; i < doors.Count; i++)
                    {
                        doors[i].AreaID = null;
                    }
                    db.SubmitChanges();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads all areas through a new context with no error handling.
        /// </summary>
        public static List<Area> ListAreas() { return (new DynamicAccessControlDataClassesDataContext()).Areas.ToList(); }

        #endregion Areas
        #region Controllers

        /// <summary>
        /// Registers a controller unless a stored controller already has the same IP address
        /// string. The port is not compared, so a second device on the same address with a
        /// different port is refused. A duplicate and a failure both return null. Enabled starts
        /// true, isConnected false, and FireTime, AlarmTime, Duress and InterlockingDoors take
        /// fixed starting values.
        /// </summary>
        public static Controller AddController(string deviceName, IPEndPoint network, byte address, int doorCount, string serial, int? group = null, int? fireTime = null, int? alarmTime = null, int? duress = null, bool? interlockingDoors = null)
        {
            try
            {
                var controllers = ListControllers();
                for (int i = 0; i < controllers.Count; i++)
                {
                    if (network.Address.ToString() == controllers[i].IpAddress)
                    {
                        return null;
                    }
                }

                DynamicAccessControlDataClassesDataContext db = new DynamicAccessControlDataClassesDataContext();

                var controller = new Controller()
                {
                    Description = deviceName,
                    SerialNumber = serial,
                    Enabled = true,
                    isConnected = false,
                    IpAddress = network.Address.ToString(),
                    Port = network.Port,
                    Address = address,
                    NumberOfDoors = doorCount,
                    FireTime = 99,
                    AlarmTime = 10,
                    Duress = 1234,
                    InterlockingDoors = 0
                };

                db.Controllers.InsertOnSubmit(controller);
                db.SubmitChanges();

                // ControllerID is read back after the commit, and only a positive id leads to door
                // creation for numbers 1 through NumberOfDoors. Example: doorCount 4 creates doors
                // 1 to 4, and since 4 is above 2 each door gets 8 time zones, 32 in all.
                if (controller.ControllerID > 0)
                {
                    for (int i = 1; i <= controller.NumberOfDoors; i++)
                    {
                        AddDoor(controller.ControllerID, i);
                    }
                }

                return controller;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites the stored controller's editable fields with the argument's, storing a null
        /// isConnected as false. Returns the tracked entity, or null if the id is unknown or
        /// anything throws.
        /// </summary>
        public static Controller UpdateController(Controller controller)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();

                var _controller = db.Controllers.FirstOrDefault(x => x.ControllerID == controller.ControllerID);
                if (_controller != null)
                {
                    // The old door count is captured before the overwrite so a change can still be
                    // detected after the commit.
                    var prevDoorCount = _controller.NumberOfDoors;
                    var newDoorCount = controller.NumberOfDoors;

                    _controller.isConnected = controller.isConnected ?? false;
                    _controller.Description = controller.Description;
                    _controller.SerialNumber = controller.SerialNumber;
                    _controller.NumberOfDoors = controller.NumberOfDoors;
                    _controller.IpAddress = controller.IpAddress;
                    _controller.Port = controller.Port;
                    _controller.Enabled = controller.Enabled;
                    _controller.AlarmTime = controller.AlarmTime;
                    _controller.FireTime = controller.FireTime;
                    _controller.Duress = controller.Duress;
                    _controller.InterlockingDoors = controller.InterlockingDoors;
                    db.SubmitChanges();

                    // Any change in door count rebuilds all doors. Each existing door is deleted
                    // along with its time zones, then doors 1 through newDoorCount are added with
                    // default settings, so per-door edits and schedules are lost. Example: going
                    // from 2 to 4 deletes two doors that got 16 zones each at a count of 2, then
                    // adds four doors with 8 zones each. Every delete and add raises
                    // OnDoorChanged.
                    if (prevDoorCount != newDoorCount)
                    {
                        var doors = ListDoorsByController(_controller.ControllerID);
                        for (int i = 0; i < doors.Count; i++)
                        {
                            DeleteDoor(doors[i].DoorID);
                        }
                        for (int i = 1; i <= newDoorCount; i++)
                        {
                            AddDoor(_controller.ControllerID, i);
                        }
                    }

                    return _controller;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the controller, then each of its doors through DeleteDoor, which also drops
        /// their time zones in their own contexts. A final commit then removes every DoorAccess row
        /// for the controller. Returns false when no controller has that id or anything throws.
        /// </summary>
        public static bool DeleteController(int controllerId)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();

                var _controller = db.Controllers.FirstOrDefault(x => x.ControllerID == controllerId);
                if (_controller != null)
                {
                    db.Controllers.DeleteOnSubmit(_controller);
                    db.SubmitChanges();

                    var doors = ListDoorsByController(controllerId);
                    for (int i = 0; i < doors.Count; i++)
                    {
                        DeleteDoor(doors[i].DoorID);
                    }

                    var accesses = db.DoorAccesses.Where(x => x.ControllerID == controllerId).ToList();
                    db.DoorAccesses.DeleteAllOnSubmit(accesses);
                    db.SubmitChanges();

                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads every controller through a fresh context; AddController uses this list for its IP
        /// duplicate check, and exceptions propagate.
        /// </summary>
        public static List<Controller> ListControllers()
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).Controllers.ToList();
            return list;
        }

        /// <summary>
        /// Returns null when no controller has that id. AddDoor reads NumberOfDoors straight from
        /// this result.
        /// </summary>
        public static Controller FindControllerById(int controllerId)
        {
            return (new DynamicAccessControlDataClassesDataContext()).Controllers.FirstOrDefault(x => x.ControllerID == controllerId);
        }

        #endregion Controllers
        #region Doors

        /// <summary>
        /// Creates one door with default settings, unless the controller already has a door with
        /// that number, in which case it returns null. The duplicate check loads every door and
        /// filters in memory. After the door is committed, its time zones are created and
        /// OnDoorChanged fires with the new Door.
        /// </summary>
        public static Door AddDoor(int controllerId, int doorNumber)
        {
            try
            {
                var doors = ListDoors();
                for (int i = 0; i < doors.Count; i++)
                {
                    if (doors[i].ControllerID == controllerId)
                    {
                        if (doors[i].DoorNumber == doorNumber)
                        {
                            return null;
                        }
                    }
                }

                DynamicAccessControlDataClassesDataContext db = new DynamicAccessControlDataClassesDataContext();

                // Description becomes "Door " followed by the number, so door 3 is named Door 3.
                // The other fields are fixed starting values, with both trigger strings empty and
                // both triggers off.
                var door = new Door()
                {
                    ControllerID = controllerId,
                    DoorNumber = doorNumber,
                    Description = "Door " + doorNumber,
                    OpenTime = 5,
                    OutTime = 5,
                    AlarmIfOpen = false,
                    DoubleDirection = true,
                    AlarmOutputDoor = false,
                    AlarmOutputIfDoorOpenTooLong = false,
                    AlarmOutputInvalidCard = false,
                    AlarmOutputInvalidTime = false,
                    AlarmTime = 10,
                    Persons = 0,
                    DIR = 0,
                    LockState = false,
                    OpenState = 0,
                    Active = true,
                    EnableHttpTrigger = false,
                    HttpTrigger = "",
                    EnableRtspTrigger = false,
                    RtspTrigger = "",
                    SuppressTimezone = false,
                    DoorMonitoring = true
                };
                db.Doors.InsertOnSubmit(door);
                db.SubmitChanges();

                // The controller is read after the door insert, and its NumberOfDoors sets the
                // time-zone count: above 2 gives 8 per door, 2 or fewer gives 16. The loop passes
                // indexes 0 to iMax-1, which AddTimeZone stores as 1 to iMax.
                var controller = FindControllerById(controllerId);
                int iMax;

                if (controller.NumberOfDoors > 2)
                    iMax = 8;
                else
                    iMax = 16;

                for (int i = 0; i < iMax; i++)
                {
                    AddTimeZone(door.ControllerID, door.DoorID, i);
                }

                OnDoorChanged?.Invoke(door, new EventArgs());

                return door;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the argument's settings, including AreaID, onto the stored door. ControllerID and
        /// DoorNumber are not copied, so a door keeps its controller and number. Raises
        /// OnDoorChanged with the tracked entity. Returns null for an unknown id; exceptions are
        /// logged and also return null.
        /// </summary>
        public static Door UpdateDoor(Door door)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _door = db.Doors.FirstOrDefault(x => x.DoorID == door.DoorID);
                if (_door != null)
                {
                    _door.AlarmIfOpen = door.AlarmIfOpen;
                    _door.AlarmOutputDoor = door.AlarmOutputDoor;
                    _door.AlarmOutputIfDoorOpenTooLong = door.AlarmOutputIfDoorOpenTooLong;
                    _door.AlarmOutputInvalidCard = door.AlarmOutputInvalidCard;
                    _door.AlarmOutputInvalidTime = door.AlarmOutputInvalidTime;
                    _door.AlarmTime = door.AlarmTime;
                    _door.Description = door.Description;
                    _door.DIR = door.DIR;
                    _door.DoubleDirection = door.DoubleDirection;
                    _door.LockState = door.LockState;
                    _door.OpenState = door.OpenState;
                    _door.OpenTime = door.OpenTime;
                    _door.OutTime = door.OutTime;
                    _door.Persons = door.Persons;
                    _door.AreaID = door.AreaID;
                    _door.Active = door.Active;
                    _door.EnableHttpTrigger = door.EnableHttpTrigger;
                    _door.HttpTrigger = door.HttpTrigger;
                    _door.EnableRtspTrigger = door.EnableRtspTrigger;
                    _door.RtspTrigger = door.RtspTrigger;
                    _door.SuppressTimezone = door.SuppressTimezone;
                    _door.DoorMonitoring = door.DoorMonitoring;
                    db.SubmitChanges();

                    OnDoorChanged?.Invoke(_door, new EventArgs());
                    return _door;
                }
                return null;
            }
            catch (Exception ex)
            {
                Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex, null);
                Debug.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deletes the door, then each of its time zones one at a time through DeleteTimeZone.
        /// OnDoorChanged is raised with a null sender, so handlers learn that doors changed but not
        /// which one. Returns false for an unknown id or on failure.
        /// </summary>
        public static bool DeleteDoor(int doorId)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();

                var door = db.Doors.FirstOrDefault(x => x.DoorID == doorId);
                if (door != null)
                {
                    db.Doors.DeleteOnSubmit(door);
                    db.SubmitChanges();

                    var times = ListTimeZonesByDoor(door.DoorID);
                    for (int i = 0; i < times.Count; i++)
                    {
                        DeleteTimeZone(times[i].TimeZoneID);
                    }

                    OnDoorChanged?.Invoke(null, new EventArgs());
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads every door through a fresh context with no error handling. AddDoor calls it for
        /// its duplicate check, so every insert loads the full door table.
        /// </summary>
        public static List<Door> ListDoors()
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).Doors.ToList();
            return list;
        }

        public static List<Door> ListDoorsByController(int controllerId)
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).Doors.Where(x => x.ControllerID == controllerId).ToList();
            return list;
        }

        /// <summary>
        /// Doors with a null AreaID never match.
        /// </summary>
        public static List<Door> ListDoorsByArea(int areaId)
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).Doors.Where(x => x.AreaID == areaId).ToList();
            return list;
        }

        #endregion Doors
        #region TimeZones

        /// <summary>
        /// Builds one schedule slot for a door, storing the zero-based index as TimeZoneIndex index
        /// + 1. Slot 0 is enabled, runs 00:00 to 23:59 and is named 24/7 Access. Every other slot
        /// is disabled, runs 12:00 to 23:59 and is named after its stored index. Example: index 3
        /// gives TimeZoneIndex 4, named Access Schedule 4 and disabled. Returns null on failure.
        /// </summary>
        public static TimeZone AddTimeZone(int controllerId, int doorId, int index)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();

                var timezone = new TimeZone()
                {
                    AntiPassBack = false,
                    ControllerID = controllerId,
                    DoorID = doorId,
                    Enabled = index == 0,
                    StartTime = index == 0 ? new TimeSpan(0, 0, 0) : new TimeSpan(12, 0, 0),
                    EndTime = new TimeSpan(23, 59, 0),
                    VerificationMode = 1,
                    SelectedDays = 255,
                    ValidDate = new DateTime(2099, 1, 1),
                    TimeZoneIndex = index + 1,
                    Description = index != 0 ? "Access Schedule " + (index + 1) : "24/7 Access"
                };

                db.TimeZones.InsertOnSubmit(timezone);
                db.SubmitChanges();

                return timezone;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies only the schedule fields. ControllerID, DoorID and TimeZoneIndex stay as stored,
        /// so the slot keeps its door and position. Returns null for an unknown id or on failure.
        /// </summary>
        public static TimeZone UpdateTimeZone(TimeZone time)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _time = db.TimeZones.FirstOrDefault(x => x.TimeZoneID == time.TimeZoneID);
                if (_time != null)
                {
                    _time.AntiPassBack = time.AntiPassBack;
                    _time.Description = time.Description;
                    _time.Enabled = time.Enabled;
                    _time.StartTime = time.StartTime;
                    _time.EndTime = time.EndTime;
                    _time.SelectedDays = time.SelectedDays;
                    _time.VerificationMode = time.VerificationMode;
                    _time.ValidDate = time.ValidDate;
                    db.SubmitChanges();

                    return _time;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when a row with that id existed and the delete committed.
        /// </summary>
        public static bool DeleteTimeZone(int timezoneId)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();

                var zone = db.TimeZones.FirstOrDefault(x => x.TimeZoneID == timezoneId);
                if (zone != null)
                {
                    db.TimeZones.DeleteOnSubmit(zone);
                    db.SubmitChanges();

                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// DeleteDoor reads this list in its own context before deleting each zone in another.
        /// </summary>
        public static List<TimeZone> ListTimeZonesByDoor(int doorId)
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).TimeZones.Where(x => x.DoorID == doorId).ToList();
            return list;
        }

        public static List<TimeZone> ListTimeZones()
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).TimeZones.ToList();
            return list;
        }

        #endregion TimeZones
        #region UserAccess

        /// <summary>
        /// Stamps DateCreated with the local time, overwriting any value the caller set. Inserts
        /// the caller's own object and returns it after the commit, or null on failure.
        /// </summary>
        public static UserAccess AddUserAccess(UserAccess access)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                access.DateCreated = DateTime.Now;
                db.UserAccesses.InsertOnSubmit(access);
                db.SubmitChanges();

                return access;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the user by UserID and copies the profile, address and access-group fields. When
        /// the stored user ends up disabled, each of that user's cards is disabled too; the card
        /// keeps its expiry date, but UpdateCard truncates it to midnight. Enabling a user leaves
        /// the cards unchanged. Returns null for an unknown id or on failure.
        /// </summary>
        public static UserAccess UpdateUserAccess(UserAccess access)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _access = db.UserAccesses.FirstOrDefault(x => x.UserID == access.UserID);
                if (_access != null)
                {
                    _access.Birthday = access.Birthday;
                    _access.Email = access.Email;
                    _access.Enabled = access.Enabled;
                    _access.Firstname = access.Firstname;
                    _access.Gender = access.Gender;
                    _access.PhoneNumber = access.PhoneNumber;
                    _access.Picture = access.Picture;
                    _access.PIN = access.PIN;
                    _access.ResidentID = access.ResidentID;
                    _access.Surname = access.Surname;
                    _access.UserCategoryID = access.UserCategoryID;
                    _access.VehiclePlate = access.VehiclePlate;
                    _access.AccessGroupID = access.AccessGroupID;
                    _access.LiftAccessGroupID = access.LiftAccessGroupID;
                    _access.CommunalAccessGroupID = access.CommunalAccessGroupID;
                    _access.AddressLine1 = access.AddressLine1;
                    _access.AddressLine2 = access.AddressLine2;
                    _access.AddressLine3 = access.AddressLine3;
                    _access.CityTown = access.CityTown;
                    _access.County = access.County;
                    _access.PostCode = access.PostCode;
                    db.SubmitChanges();

                    if (_access.Enabled == false)
                    {
                        var cards = ListCardsByUser(_access.UserID);
                        for (int i = 0; i < cards.Count; i++)
                        {
                            UpdateCard(cards[i].CardID, false, cards[i].ExpiryDate);
                        }
                    }

                    return _access;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes the user's cards first, each through DeleteCard in its own context, and only
        /// then the user row. Returns false if no user has that id or anything throws.
        /// </summary>
        public static bool DeleteUserAccess(int userId)
        {
            try
            {
                DynamicAccessControlDataClassesDataContext db = new DynamicAccessControlDataClassesDataContext();

                var _access = db.UserAccesses.FirstOrDefault(x => x.UserID == userId);
                if (_access != null)
                {
                    var cards = ListCardsByUser(userId);
                    for (int i = 0; i < cards.Count; i++)
                    {
                        DeleteCard(cards[i].CardID);
                    }

                    db.UserAccesses.DeleteOnSubmit(_access);
                    db.SubmitChanges();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static List<UserAccess> ListUserAccess()
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).UserAccesses.ToList();
            return list;
        }

        public static List<UserAccess> ListUserAccessByCategory(int categoryId)
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).UserAccesses.Where(x => x.UserCategoryID == categoryId).ToList();
            return list;
        }

        /// <summary>
        /// Makes two lookups in separate contexts: the card by number, then its owner by UserID.
        /// Returns null if no card has that number or its UserID matches no user. Exceptions
        /// propagate.
        /// </summary>
        public static UserAccess UserAccessByCard(int cardNumber)
        {
            var card = (new DynamicAccessControlDataClassesDataContext()).Cards.FirstOrDefault(x => x.CardNumber == cardNumber);

            if (card != null)
            {
                return (new DynamicAccessControlDataClassesDataContext()).UserAccesses.FirstOrDefault(x => x.UserID == card.UserID);
            }

            return null;
        }

        #endregion UserAccess
        #region UserCategories        

        /// <summary>
        /// Inserts a category holding only its name and returns it, or null on failure.
        /// </summary>
        public static UserCategory AddUserCategory(string category)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();

                var _category = new UserCategory() { Category = category };
                db.UserCategories.InsertOnSubmit(_category);
                db.SubmitChanges();

                return _category;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only Category is copied. An unknown id throws inside the try and the method returns
        /// null.
        /// </summary>
        public static UserCategory UpdateUserCategory(UserCategory category)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _category = db.UserCategories.FirstOrDefault(x => x.UserCategoryID == category.UserCategoryID);
                _category.Category = category.Category;
                db.SubmitChanges();

                return _category;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Follows the same order as DeleteArea: the category is deleted first, then every user
        /// pointing at it gets a null UserCategoryID in a second commit. An unknown id throws at
        /// DeleteOnSubmit and the method returns false.
        /// </summary>
        public static bool DeleteUserCategory(UserCategory category)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _category = db.UserCategories.FirstOrDefault(x => x.UserCategoryID == category.UserCategoryID);
                db.UserCategories.DeleteOnSubmit(_category);
                db.SubmitChanges();

                var accesses = db.UserAccesses.Where(x => x.UserCategoryID == category.UserCategoryID).ToList();
                if (accesses != null)
                {
                    for (int i = 0; i < accesses.Count; i++)
                    {
                        accesses[i].UserCategoryID = null;
                    }
                    db.SubmitChanges();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static List<UserCategory> ListUserCategory() { return (new DynamicAccessControlDataClassesDataContext()).UserCategories.ToList(); }

        #endregion UserCategories
        #region Cards

        /// <summary>
        /// Scans every stored card in memory and returns null if the number is already taken. A new
        /// card is enabled, stamped with the local issue time, and keeps expiry exactly as passed,
        /// time of day included. accessGroupId may be null.
        /// </summary>
        public static Card AddCard(int cardNumber, DateTime expiry, int userId, int cardType, int? accessGroupId = null)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();

                var _cards = ListCards();
                for (int i = 0; i < _cards.Count; i++)
                {
                    if (cardNumber == _cards[i].CardNumber)
                    {
                        return null;
                    }
                }

                var card = new Card()
                {
                    CardType = cardType,
                    CardNumber = cardNumber,
                    UserID = userId,
                    IssueDate = DateTime.Now,
                    ExpiryDate = expiry,
                    Enabled = true,
                    AccessGroupID = accessGroupId
                };
                db.Cards.InsertOnSubmit(card);
                db.SubmitChanges();

                return card;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the enabled flag and stores only the date part of expiry. Example: an expiry at
        /// 17:30 is saved as midnight of that same day. An unknown cardId leaves _card null, the
        /// assignment throws, and the method returns null.
        /// </summary>
        public static Card UpdateCard(int cardId, bool enabled, DateTime expiry)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _card = db.Cards.FirstOrDefault(x => x.CardID == cardId);
                _card.Enabled = enabled;
                _card.ExpiryDate = expiry.Date;
                db.SubmitChanges();
                return _card;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Passing null, the default, clears the card's access group. An unknown id returns null.
        /// </summary>
        public static Card UpdateCardAccess(int cardId, int? accessGroupId = null)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _card = db.Cards.FirstOrDefault(x => x.CardID == cardId);
                _card.AccessGroupID = accessGroupId;
                db.SubmitChanges();
                return _card;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// An unknown id reaches DeleteOnSubmit as null, which throws, so the method returns false.
        /// </summary>
        public static bool DeleteCard(int cardId)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _card = db.Cards.FirstOrDefault(x => x.CardID == cardId);
                db.Cards.DeleteOnSubmit(_card);
                db.SubmitChanges();
                db.Connection.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The query is handed to DeleteAllOnSubmit unexecuted and enumerated there. A user with no
        /// cards still gets true after an empty commit.
        /// </summary>
        public static bool DeleteCardsByUser(int userId)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var cards = db.Cards.Where(x => x.UserID == userId);
                db.Cards.DeleteAllOnSubmit(cards);
                db.SubmitChanges();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// AddCard reads this list for its duplicate-number check.
        /// </summary>
        public static List<Card> ListCards()
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).Cards.ToList();
            return list;
        }

        public static List<Card> ListCardsByUser(int userId)
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).Cards.Where(x => x.UserID == userId).ToList();
            return list;
        }

        #endregion Cards
        #region AccessGroups

        /// <summary>
        /// Inserts the caller's object as is and returns it after the commit, or null on failure.
        /// </summary>
        public static AccessGroup AddAccessGroup(AccessGroup group)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                db.AccessGroups.InsertOnSubmit(group);
                db.SubmitChanges();

                return group;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only Group is copied to the stored row. The return value is the argument object, not the
        /// tracked row. An unknown id throws and returns null.
        /// </summary>
        public static AccessGroup UpdateAccessGroup(AccessGroup group)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _group = db.AccessGroups.FirstOrDefault(x => x.AccessGroupID == group.AccessGroupID);
                _group.Group = group.Group;
                db.SubmitChanges();

                return group;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The using block disposes the context. The group is deleted first, then every DoorAccess
        /// row for it in a second commit. Returns false when no group has that id or anything
        /// throws.
        /// </summary>
        public static bool DeleteAccessGroup(int groupId)
        {
            try
            {
                using (var db = new DynamicAccessControlDataClassesDataContext())
                {
                    var _group = db.AccessGroups.FirstOrDefault(x => x.AccessGroupID == groupId);
                    if (_group != null)
                    {
                        db.AccessGroups.DeleteOnSubmit(_group);
                        db.SubmitChanges();

                        var accesses = db.DoorAccesses.Where(x => x.AccessGroupID == _group.AccessGroupID).ToList();
                        if (accesses != null)
                        {
                            db.DoorAccesses.DeleteAllOnSubmit(accesses);
                            db.SubmitChanges();
                        }

                        return true;
                    }
                    else
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static List<AccessGroup> ListAccessGroups()
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).AccessGroups.ToList();
            return list;
        }

        /// <summary>
        /// Returns access groups whose UserCategoryID equals the argument; groups with no category
        /// never match.
        /// </summary>
        public static List<AccessGroup> ListAccessGroupsByCategory(int userCategoryId)
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).AccessGroups.Where(x => x.UserCategoryID == userCategoryId).ToList();
            return list;
        }

        #endregion AccessGroups
        #region DoorAccess        

        /// <summary>
        /// Upserts the access level for one access group and controller pair. If no DoorAccess row
        /// exists one is inserted, otherwise its AccessLevel is overwritten. Returns true after
        /// either commit; failures are logged and return false.
        /// </summary>
        public static bool UpdateDoorAccess(int accessGroupId, int controllerId, Binary accessLevel)
        {
            try
            {
                var db = new DynamicAccessControlDataClassesDataContext();
                var _access = db.DoorAccesses.FirstOrDefault(x => x.ControllerID == controllerId && x.AccessGroupID == accessGroupId);

                if (_access == null)
                {
                    var access = new DoorAccess()
                    {
                        AccessGroupID = accessGroupId,
                        ControllerID = controllerId,
                        AccessLevel = accessLevel
                    };

                    db.DoorAccesses.InsertOnSubmit(access);
                    db.SubmitChanges();
                }
                else
                {
                    _access.AccessLevel = accessLevel;
                    db.SubmitChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex, null);
                Debug.WriteLine(ex.Message);
                return false;
            }
        }

        public static List<DoorAccess> ListDoorAccessByController(int controllerId)
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).DoorAccesses.Where(x => x.ControllerID == controllerId).ToList();
            return list;
        }

        /// <summary>
        /// ToList loads the rows before the using block disposes the context, so the returned list
        /// is already filled.
        /// </summary>
        public static List<DoorAccess> ListDoorAccessByGroup(int accessGroupId)
        {
            List<DoorAccess> list = new List<DoorAccess>();
            using (var db = new DynamicAccessControlDataClassesDataContext())
            {
                list = db.DoorAccesses.Where(x => x.AccessGroupID == accessGroupId).ToList();
            }
            return list;
        }

        /// <summary>
        /// Despite the List prefix, this returns the single matching row, or null.
        /// </summary>
        public static DoorAccess ListDoorAccessByGroupAndController(int accessGroupId, int controllerId)
        {
            return (new DynamicAccessControlDataClassesDataContext()).DoorAccesses.FirstOrDefault(x => x.AccessGroupID == accessGroupId && x.ControllerID == controllerId);
        }

        public static List<DoorAccess> ListDoorAccess()
        {
            var list = (new DynamicAccessControlDataClassesDataContext()).DoorAccesses.ToList();
            return list;
        }

        #endregion DoorAccess
        #region Card Programming
        /// <summary>
        /// Flat record pairing a card's number, PIN and expiry date with a name, an access group, a
        /// controller and that controller's access-level bytes.
        /// </summary>
        public class CardsToProgram
        {
            public string Name { get; set; }
            public int AccessGroupID { get; set; }
            public byte[] AccessLevel { get; set; }
            public int ControllerID { get; set; }
            public int CardNumber { get; set; }
            public string PIN { get; set; }
            public DateTime ExpiryDate { get; set; }
        }


        /// <summary>
        /// Runs the synchronous CardProgram on a thread-pool thread through Task.Run and returns
        /// its result. The empty list created first is replaced by CardProgram's return value, and
        /// exceptions from it surface when the task is awaited.
        /// </summary>
        public static async Task<List<CardsToProgram>> CardProgramAsync()
        {
            List<CardsToProgram> cards = new List<CardsToProgram>();

            await Task.Run(() =>
            {
                cards = CardProgram();
            });

            return cards;
        }
        #endregion Card Programming
    }
}
