/*
 * Holds state shared across the whole UI in static members. This covers lists of door and elevator
 * controllers and their sockets, doors, cards, card holders and lookups, plus a repeating
 * one-second timer. Some setters do more than store a value. IsSyncing pushes its value to every
 * door and elevator socket currently in the lists, and UserLogin writes the user's text into the
 * main window. The sorted getters build a new ordered list on every read, so changes must go
 * through the setters. ConnectionStringState wraps a single status value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Hardcodet.Wpf.TaskbarNotification;
using AccessControlLibrary;
using AccessControlLibrary.AccessController;
using static AccessControlLibrary.Global;
using AccessControlLibrary.LiftController;
using IxviLio;
using DorleZo;
using WebEye.Controls.Wpf;
using System.ComponentModel;
using Xceed.Wpf.Toolkit;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using Timer = System.Timers.Timer;

namespace AccessControlUI
{
    /// <summary>
    /// Holds a single connection status value.
    /// </summary>
    public class ConnectionStringState
    {
        public Status AccessControlConnectionStatus { get; set; }

    }
    public static class AccessControlStoredVariables
    {
        /// <summary>
        /// The timer is created enabled with AutoReset, so it raises Elapsed every 1000 ms from the
        /// first use of this class. System.Timers raises Elapsed on thread-pool threads, so
        /// handlers that touch WPF controls must go through a Dispatcher.
        /// </summary>
        private static Timer _clock = new Timer(1000) { AutoReset = true, Enabled = true };
        public static Timer Clock { get { return _clock; } }

        private static bool s_isSyncing = false;
        public static DateTime SetRefreshTime { get; set; }
        public static SoltedexTimer KeepTime = new SoltedexTimer();
        /// <summary>
        /// The setter copies its value to the sockets present at that moment. A socket added to
        /// either list later keeps its own value until IsSyncing is set again.
        /// </summary>
        public static bool IsSyncing
        {
            get
            {
                return s_isSyncing;
            }
            set
            {
                s_isSyncing = value;
                if (ElevatorControllerSockets != null)
                {
                    foreach (IxviLio.AccessControlSocket elevator in ElevatorControllerSockets)
                    {
                        elevator.IsSyncing = value;
                    }
                }
                if (DoorControllerSockets != null)
                {
                    foreach (IxviLio.AccessControlSocket door in DoorControllerSockets)
                    {
                        door.IsSyncing = value;
                    }
                }
            }
        }
        public static bool IsDoorControllersConnecting { get; set; }
        public static bool IsElevatorControllersConnecting { get; set; }

        /// <summary>
        /// Queries design mode through a throwaway DependencyObject, so it works without a
        /// reference to any real element.
        /// </summary>
        internal static bool DesignTime
        {
            get { return System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject()); }
        }

        private static AuthUser _userLogin;
        /// <summary>
        /// The field is stored before the UI is touched. The setter reads
        /// AccessControlMain.Current, which must already exist. When the text box exists,
        /// value.ToString() is called, so value must not be null.
        /// </summary>
        public static AuthUser UserLogin
        {
            get
            {
                return _userLogin;
            }
            set
            {
                _userLogin = value;
                if (AccessControlMain.Current.txtCurrentUser != null)
                    AccessControlMain.Current.txtCurrentUser.Text = value.ToString();
            }
        }

        public static List<Floor> Floors { get; set; } = new List<Floor>();

        public static List<AccessControlSocket> ElevatorControllerSockets { get; set; } = new List<AccessControlSocket>();
        public static List<LiftController> ElevatorControllers { get; set; } = new List<LiftController>();

        public static List<AccessControlSocket> DoorControllerSockets { get; set; } = new List<AccessControlSocket>();
        public static List<Controller> DoorControllers { get; set; } = new List<Controller>();

        public static List<DoorUserControl> DoorsControl { get; set; } = new List<DoorUserControl>();
        public static List<Door> Doors { get; set; } = new List<Door>();

        public static List<Card> Cards { get; set; } = new List<Card>();

        public static List<UserAccess> CardHolders { get; set; } = new List<UserAccess>();

        public static List<EventType> EventsLookup { get; set; } = new List<EventType>();

        private static List<LiftAccessGroup> _elevatorAccessGroups;
        /// <summary>
        /// Each read returns a new list ordered by Group, or an empty list if nothing was ever
        /// assigned. Adding to the returned list does not change the stored one.
        /// </summary>
        public static List<LiftAccessGroup> ElevatorAccessGroups
        {
            get
            {
                if (_elevatorAccessGroups != null)
                    return _elevatorAccessGroups.OrderBy(a => a.Group).ToList();
                else
                    return new List<LiftAccessGroup>();
            }

            set
            {
                _elevatorAccessGroups = value;
            }
        }

        private static List<Area> _areas;
        /// <summary>
        /// Each read returns a new copy ordered by Description. The setter must run before the
        /// first read, because OrderBy rejects a null source.
        /// </summary>
        public static List<Area> Areas
        {
            get
            {
                return _areas.OrderBy(a => a.Description).ToList();
            }

            set
            {
                _areas = value;
            }
        }

        private static List<UserCategory> _userCategories;
        /// <summary>
        /// Like Areas: a sorted copy ordered by Category, and it needs a prior assignment.
        /// </summary>
        public static List<UserCategory> UserCategories
        {
            get
            {
                return _userCategories.OrderBy(a => a.Category).ToList();
            }
            set
            {
                _userCategories = value;
            }
        }

        private static List<AccessGroup> _doorAccessGroups;
        /// <summary>
        /// A sorted copy ordered by Group. Unlike ElevatorAccessGroups, this getter has no
        /// empty-list case, so it must be assigned before it is read.
        /// </summary>
        public static List<AccessGroup> DoorAccessGroups
        {
            get
            {
                return _doorAccessGroups.OrderBy(a => a.Group).ToList();
            }
            set
            {
                _doorAccessGroups = value;
            }
        }

        public static double MaxDockSize = 40;
    }
}
