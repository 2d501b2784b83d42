/*
 * Maps the AccessController database tables to classes for LINQ to SQL. Each entity's [Table] and
 * [Column] attributes name its table and columns, and the context reads them through one shared
 * attribute mapping source and hands out a typed Table for each entity. Queries and inserts go
 * through these Table properties, and changes are written only when SubmitChanges is called on the
 * same context instance that fetched or added the rows. Rows that grids show and change in place
 * derive from NotifyingEntity, so each of their setters raises PropertyChanged; the other entities
 * are plain get/set classes.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Runtime.CompilerServices;

namespace AccessControlLibrary.AccessController
{
    /// <summary>
    /// LINQ to SQL context of the AccessController database (schema: Scripts/AccessController.sql).
    /// The entities are joined by ID only; they carry no associations.
    /// </summary>
    public class AccessControlDataClassesDataContext : DataContext
    {
        /// <summary>
        /// Static, so the attribute metadata for every entity type is built once and shared by all
        /// contexts created in the process, not rebuilt for each instance.
        /// </summary>
        private static readonly MappingSource mappingSource = new AttributeMappingSource();

        /// <summary>
        /// This constructor always uses the fixed connection string below, with integrated Windows
        /// authentication.
        /// </summary>
        public AccessControlDataClassesDataContext()
            : base(@"Data Source=localhost\SQLEXPRESS;Initial Catalog=AccessController;Integrated Security=True", mappingSource)
        {
        }

        /// <summary>
        /// Each property calls GetTable when it is read. Rows fetched through a table are tracked
        /// by this context, so they are saved only by this same context's SubmitChanges.
        /// </summary>
        public Table<Area> Areas => GetTable<Area>();
        public Table<Controller> Controllers => GetTable<Controller>();
        public Table<Door> Doors => GetTable<Door>();
        public Table<TimeZone> TimeZones => GetTable<TimeZone>();
        public Table<UserAccess> UserAccesses => GetTable<UserAccess>();
        public Table<UserCategory> UserCategories => GetTable<UserCategory>();
        public Table<Card> Cards => GetTable<Card>();
        public Table<AccessGroup> AccessGroups => GetTable<AccessGroup>();
        public Table<DoorAccess> DoorAccesses => GetTable<DoorAccess>();
        public Table<CardSwipeEvent> CardSwipeEvents => GetTable<CardSwipeEvent>();
        public Table<AlarmEvent> AlarmEvents => GetTable<AlarmEvent>();
        public Table<EventType> EventTypes => GetTable<EventType>();
    }

    /// <summary>
    /// Base of the rows that grids show and that change in place (connection state, clock).
    /// </summary>
    public abstract class NotifyingEntity : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and then raises PropertyChanged for the calling property, whose name
        /// CallerMemberName fills in. Old and new values are not compared, so setting Enabled from
        /// true to true still raises the event once.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            // Null-conditional, so when nothing has subscribed, for example before a grid binds
            // the row, the setter only stores the value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    [Table(Name = "dbo.Area")]
    public class Area
    {
        /// <summary>
        /// IsDbGenerated means the database assigns AreaID on insert, and LINQ to SQL writes it
        /// back into the object after SubmitChanges; a value set before the insert is not sent.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int AreaID { get; set; }
        [Column] public string Description { get; set; }
    }

    [Table(Name = "dbo.Controller")]
    public class Controller : NotifyingEntity
    {
        private int controllerID;
        private string description;
        private string serialNumber;
        private bool enabled;
        private bool? connected;
        private string ipAddress;
        private int port;
        private int address;
        private int numberOfDoors;
        private int? fireTime;
        private int? alarmTime;
        private int? duress;
        private int? interlockingDoors;
        private DateTime? controllerTime;

        /// <summary>
        /// Every column property here goes through Set, so a bound controller row refreshes
        /// whenever any mapped value is assigned.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int ControllerID { get => controllerID; set => Set(ref controllerID, value); }
        [Column] public string Description { get => description; set => Set(ref description, value); }
        [Column] public string SerialNumber { get => serialNumber; set => Set(ref serialNumber, value); }
        [Column] public bool Enabled { get => enabled; set => Set(ref enabled, value); }
        /// <summary>
        /// A Column with no Name maps to a column named after the property, so this one reads and
        /// writes a column called isConnected. Being nullable, it can hold true, false or no value.
        /// </summary>
        [Column] public bool? isConnected { get => connected; set => Set(ref connected, value); }
        [Column] public string IpAddress { get => ipAddress; set => Set(ref ipAddress, value); }
        /// <summary>
        /// Port, Address and NumberOfDoors are plain int, so every row they are read from needs a
        /// non-NULL value. The int? columns below accept NULL.
        /// </summary>
        [Column] public int Port { get => port; set => Set(ref port, value); }
        [Column] public int Address { get => address; set => Set(ref address, value); }
        [Column] public int NumberOfDoors { get => numberOfDoors; set => Set(ref numberOfDoors, value); }
        [Column] public int? FireTime { get => fireTime; set => Set(ref fireTime, value); }
        [Column] public int? AlarmTime { get => alarmTime; set => Set(ref alarmTime, value); }
        [Column] public int? Duress { get => duress; set => Set(ref duress, value); }
        [Column] public int? InterlockingDoors { get => interlockingDoors; set => Set(ref interlockingDoors, value); }
        /// <summary>The controller's clock from its last heartbeat; not stored.</summary>
        public DateTime? ControllerTime { get => controllerTime; set => Set(ref controllerTime, value); }
    }

    [Table(Name = "dbo.Door")]
    public class Door
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int DoorID { get; set; }
        /// <summary>
        /// ControllerID links the door to a Controller row by value only. DoorNumber is a separate
        /// stored number, distinct from the generated DoorID.
        /// </summary>
        [Column] public int ControllerID { get; set; }
        [Column] public int DoorNumber { get; set; }
        [Column] public string Description { get; set; }
        /// <summary>
        /// Nullable, so a door need not belong to any Area row.
        /// </summary>
        [Column] public int? AreaID { get; set; }
        [Column] public int? OpenTime { get; set; }
        [Column] public int? OutTime { get; set; }
        /// <summary>
        /// The bool? flags can be NULL in the database, which is distinct from false. LockState,
        /// Active and the int states further down always hold a value.
        /// </summary>
        [Column] public bool? AlarmIfOpen { get; set; }
        [Column] public bool? DoubleDirection { get; set; }
        [Column] public bool? AlarmOutputDoor { get; set; }
        [Column] public bool? AlarmOutputIfDoorOpenTooLong { get; set; }
        [Column] public bool? AlarmOutputInvalidCard { get; set; }
        [Column] public bool? AlarmOutputInvalidTime { get; set; }
        [Column] public int? AlarmTime { get; set; }
        [Column] public int Persons { get; set; }
        [Column] public int DIR { get; set; }
        [Column] public bool LockState { get; set; }
        [Column] public int OpenState { get; set; }
        [Column] public bool Active { get; set; }
        [Column] public bool? EnableHttpTrigger { get; set; }
        [Column] public string HttpTrigger { get; set; }
        [Column] public bool? EnableRtspTrigger { get; set; }
        [Column] public string RtspTrigger { get; set; }
        [Column] public bool? SuppressTimezone { get; set; }
        [Column] public bool? DoorMonitoring { get; set; }
    }

    /// <summary>
    /// Inside this namespace, TimeZone names this class and not System.TimeZone, because types in
    /// the enclosing namespace are found before those imported by using System.
    /// </summary>
    [Table(Name = "dbo.TimeZone")]
    public class TimeZone
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int TimeZoneID { get; set; }
        /// <summary>
        /// Every time zone row names both a controller and a door by value; neither ID is nullable.
        /// </summary>
        [Column] public int ControllerID { get; set; }
        [Column] public int DoorID { get; set; }
        [Column] public int TimeZoneIndex { get; set; }
        [Column] public string Description { get; set; }
        [Column] public bool Enabled { get; set; }
        [Column] public bool AntiPassBack { get; set; }
        /// <summary>
        /// DbType Time maps the TimeSpan to a SQL Server time column, which holds only a time of
        /// day. Values must lie from zero up to just under 24 hours.
        /// </summary>
        [Column(DbType = "Time")] public TimeSpan StartTime { get; set; }
        [Column(DbType = "Time")] public TimeSpan EndTime { get; set; }
        [Column] public int VerificationMode { get; set; }
        [Column] public int SelectedDays { get; set; }
        [Column] public DateTime ValidDate { get; set; }
    }

    [Table(Name = "dbo.UserAccess")]
    public class UserAccess : NotifyingEntity
    {
        private int userID;
        private string firstname;
        private string surname;
        private string gender;
        private DateTime? birthday;
        private string email;
        private string phoneNumber;
        private Binary picture;
        private string pin;
        private string residentID;
        private string vehiclePlate;
        private bool enabled;
        private int? userCategoryID;
        private int? accessGroupID;
        private int? liftAccessGroupID;
        private int? communalAccessGroupID;
        private string addressLine1;
        private string addressLine2;
        private string addressLine3;
        private string cityTown;
        private string county;
        private string postCode;
        private DateTime dateCreated;

        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int UserID { get => userID; set => Set(ref userID, value); }
        [Column] public string Firstname { get => firstname; set => Set(ref firstname, value); }
        [Column] public string Surname { get => surname; set => Set(ref surname, value); }
        [Column] public string Gender { get => gender; set => Set(ref gender, value); }
        [Column] public DateTime? Birthday { get => birthday; set => Set(ref birthday, value); }
        [Column] public string Email { get => email; set => Set(ref email, value); }
        [Column] public string PhoneNumber { get => phoneNumber; set => Set(ref phoneNumber, value); }
        /// <summary>
        /// UpdateCheck.Never leaves Picture out of the concurrency check that LINQ to SQL builds
        /// for updates and deletes, so the image bytes are never compared in the WHERE clause.
        /// Binary wraps the byte array.
        /// </summary>
        [Column(DbType = "VarBinary(MAX)", UpdateCheck = UpdateCheck.Never)] public Binary Picture { get => picture; set => Set(ref picture, value); }
        [Column] public string PIN { get => pin; set => Set(ref pin, value); }
        [Column] public string ResidentID { get => residentID; set => Set(ref residentID, value); }
        [Column] public string VehiclePlate { get => vehiclePlate; set => Set(ref vehiclePlate, value); }
        [Column] public bool Enabled { get => enabled; set => Set(ref enabled, value); }
        /// <summary>
        /// The category and group IDs are nullable, so a user may have none of them. Each one
        /// matches its row by value only.
        /// </summary>
        [Column] public int? UserCategoryID { get => userCategoryID; set => Set(ref userCategoryID, value); }
        [Column] public int? AccessGroupID { get => accessGroupID; set => Set(ref accessGroupID, value); }
        [Column] public int? LiftAccessGroupID { get => liftAccessGroupID; set => Set(ref liftAccessGroupID, value); }
        [Column] public int? CommunalAccessGroupID { get => communalAccessGroupID; set => Set(ref communalAccessGroupID, value); }
        [Column] public string AddressLine1 { get => addressLine1; set => Set(ref addressLine1, value); }
        [Column] public string AddressLine2 { get => addressLine2; set => Set(ref addressLine2, value); }
        [Column] public string AddressLine3 { get => addressLine3; set => Set(ref addressLine3, value); }
        [Column] public string CityTown { get => cityTown; set => Set(ref cityTown, value); }
        [Column] public string County { get => county; set => Set(ref county, value); }
        [Column] public string PostCode { get => postCode; set => Set(ref postCode, value); }
        [Column] public DateTime DateCreated { get => dateCreated; set => Set(ref dateCreated, value); }
    }

    [Table(Name = "dbo.UserCategory")]
    public class UserCategory
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int UserCategoryID { get; set; }
        [Column] public string Category { get; set; }
    }

    [Table(Name = "dbo.Card")]
    public class Card
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int CardID { get; set; }
        [Column] public int CardNumber { get; set; }
        [Column] public int CardType { get; set; }
        /// <summary>
        /// UserID is not nullable, so every card row names a user; AccessGroupID below may be left
        /// NULL.
        /// </summary>
        [Column] public int UserID { get; set; }
        [Column] public DateTime IssueDate { get; set; }
        [Column] public DateTime ExpiryDate { get; set; }
        [Column] public bool Enabled { get; set; }
        [Column] public int? AccessGroupID { get; set; }
    }

    [Table(Name = "dbo.AccessGroup")]
    public class AccessGroup
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int AccessGroupID { get; set; }
        [Column] public string Group { get; set; }
        /// <summary>
        /// Each access group names one UserCategory row through UserCategoryID, which is required.
        /// </summary>
        [Column] public int UserCategoryID { get; set; }
    }

    [Table(Name = "dbo.DoorAccess")]
    public class DoorAccess
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int DoorAccessID { get; set; }
        [Column] public int AccessGroupID { get; set; }
        [Column] public int ControllerID { get; set; }
        /// <summary>
        /// The access bytes are excluded from the update concurrency check, for the same reason as
        /// Picture.
        /// </summary>
        [Column(DbType = "VarBinary(MAX)", UpdateCheck = UpdateCheck.Never)] public Binary AccessLevel { get; set; }
        [Column] public string Description { get; set; }
    }

    [Table(Name = "dbo.CardSwipeEvent")]
    public class CardSwipeEvent
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int CardSwipeEventID { get; set; }
        [Column] public int ControllerID { get; set; }
        /// <summary>
        /// DoorID is nullable, so an event may carry no door; EventID matches an EventType row by
        /// value.
        /// </summary>
        [Column] public int? DoorID { get; set; }
        [Column] public int CardNumber { get; set; }
        [Column] public int EventID { get; set; }
        [Column] public DateTime Time { get; set; }
    }

    [Table(Name = "dbo.AlarmEvent")]
    public class AlarmEvent
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int AlarmEventID { get; set; }
        [Column] public int ControllerID { get; set; }
        [Column] public int? DoorID { get; set; }
        [Column] public int EventID { get; set; }
        [Column] public DateTime Time { get; set; }
    }

    /// <summary>EventID holds the controllers' own event codes, so it is not generated.</summary>
    [Table(Name = "dbo.EventType")]
    public class EventType
    {
        /// <summary>
        /// Without IsDbGenerated, the insert sends EventID as it was set, so each new row needs a
        /// unique value chosen by the caller. A repeated value fails on SubmitChanges as a
        /// primary-key violation.
        /// </summary>
        [Column(IsPrimaryKey = true)] public int EventID { get; set; }
        [Column] public string Description { get; set; }
        /// <summary>
        /// Colour is also left out of the concurrency check on update.
        /// </summary>
        [Column(DbType = "VarBinary(MAX)", UpdateCheck = UpdateCheck.Never)] public Binary Colour { get; set; }
    }
}
