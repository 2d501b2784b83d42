/*
 * Builds a drop-down panel of checkboxes from the event types returned by
 * AccessControlManager.ListEvents, letting the user choose which events are shown and which raise
 * alarm notifications. The constructor must run in order: fetch the event types, create the
 * checkboxes, then tick them from AppSettings.Config.Layout. OK writes the checkbox states back to
 * the settings, saves them, and raises LayoutChanged with the IDs of hidden events. Cancel rereads
 * the saved settings so unsaved ticks are discarded. The main list stores hidden IDs, so unknown
 * or new events default to shown, while the alarm list stores enabled IDs, so alarms default to
 * off.
 */
using AccessControlLibrary.AccessController;
using AccessController = AccessControlLibrary.AccessController;
using AccessControlUI.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for EventDisplayMenu.xaml
    /// </summary>
    public partial class EventDisplayMenu : UserControl
    {
        /// <summary>
        /// Starts empty in the constructor and is then replaced by the list from
        /// AccessControlManager.ListEvents.
        /// </summary>
        private List<AccessController.EventType> EventTypeList;

        /// <summary>
        /// Carries the IDs of events the user unticked, meaning the events to hide, not the ones to
        /// show.
        /// </summary>
        public event EventHandler<List<int>> LayoutChanged;
        protected virtual void OnLayoutChanged(List<int> e)
        {
            EventHandler<List<int>> handler = LayoutChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// RestoreLayout reads the checkboxes that PopulateEventType creates, so these calls must
        /// keep this order; the alarm side panel starts collapsed.
        /// </summary>
        public EventDisplayMenu()
        {
            InitializeComponent();
            EventTypeList = new List<AccessController.EventType>();
            spAlarm.Visibility = Visibility.Collapsed;
            LoadEventType();
            PopulateEventType();
            RestoreLayout();

            this.Loaded += new RoutedEventHandler(UserGridDisplayMenu_Loaded);
        }

        /// <summary>
        /// Collapses the drop-down once the control is loaded, so it starts closed until
        /// Button_Click opens it.
        /// </summary>
        private void UserGridDisplayMenu_Loaded(object sender, RoutedEventArgs e)
        {
            canvas.Visibility = Visibility.Collapsed;
        }

        void LoadEventType()
        {
            EventTypeList = AccessController.AccessControlManager.ListEvents();
        }

        /// <summary>
        /// Creates one checkbox per event type, ordered by description and tagged with the
        /// EventType itself; later methods read the Tag to recover EventID.
        /// </summary>
        void PopulateEventType()
        {
            spEventList.Children.Clear();
            foreach (AccessController.EventType _event in EventTypeList.OrderBy(_event => _event.Description).ToList())
            {
                // Event types with a null or empty description get no checkbox, so they can never
                // be hidden or chosen as alarms.
                if (!String.IsNullOrEmpty(_event.Description))
                {
                    CheckBox cb = new CheckBox()
                    {
                        Margin = new Thickness(20, 5, 0, 5),
                        Content = _event.Description,
                        Tag = _event
                    };
                    spEventList.Children.Add(cb);

                    // Only this fixed set of event IDs gets a second checkbox in the alarm list;
                    // every other event appears only in the display list.
                    if (_event.EventID == 1 || _event.EventID == 2 || _event.EventID == 3 ||
                        _event.EventID == 4 || _event.EventID == 39 || _event.EventID == 40 ||
                        _event.EventID == 41 || _event.EventID == 48 || _event.EventID == 50 ||
                        _event.EventID == 51 || _event.EventID == 52 || _event.EventID == 56 ||
                        _event.EventID == 57 || _event.EventID == 72 || _event.EventID == 89 ||
                        _event.EventID == 129)
                    {
                        spAlarmEventList.Children.Add(new CheckBox()
                        {
                            Margin = new Thickness(20, 5, 0, 5),
                            Content = _event.Description,
                            Tag = _event
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Turns the stored string IDs into ints, skipping any entry that does not parse, so "5",
        /// "x", "12" gives [5, 12]; a null or empty setting gives an empty list.
        /// </summary>
        public List<int> GetEventsToHide()
        {
            List<string> displayEvents = AppSettings.Config.Layout.EventDisplay;
            List<int> eventArr = new List<int>();

            if (displayEvents != null && displayEvents.Count > 0)
            {
                foreach (string item in displayEvents)
                {
                    int result;
                    if (Int32.TryParse(item, out result))
                    {
                        eventArr.Add(result);
                    }
                }
            }

            return eventArr;
        }

        /// <summary>
        /// Parses the alarm notification setting the same way as GetEventsToHide: null or empty
        /// gives an empty list and bad entries are dropped.
        /// </summary>
        public List<int> GetAlarmsNotificationList()
        {
            List<string> displayEvents = AppSettings.Config.Layout.AlarmNotifications;
            List<int> eventArr = new List<int>();

            if (displayEvents != null && displayEvents.Count > 0)
            {
                foreach (string item in displayEvents)
                {
                    int result;
                    if (Int32.TryParse(item, out result))
                    {
                        eventArr.Add(result);
                    }
                }
            }

            return eventArr;
        }

        /// <summary>
        /// Sets every checkbox from the saved settings: in the display list an ID found in the
        /// setting means unticked, and in the alarm list it means ticked.
        /// </summary>
        void RestoreLayout()
        {
            #region Display Events
            List<int> eventsToHide = GetEventsToHide();

            foreach (object item in spEventList.Children)
            {
                if (item is CheckBox)
                {
                    CheckBox cb = item as CheckBox;
                    AccessController.EventType _event = cb.Tag as AccessController.EventType;

                    // With EventDisplay holding [3], event 3 is unticked and every other event,
                    // including ones never saved, is ticked.
                    if (eventsToHide.Contains(_event.EventID))
                    {
                        cb.IsChecked = false;
                    }
                    else
                    {
                        cb.IsChecked = true;

                    }
                }
            }
            #endregion

            #region Restore Alarm Notifications
            List<int> alarms = GetAlarmsNotificationList();

            foreach (object item in spAlarmEventList.Children)
            {
                if (item is CheckBox)
                {
                    CheckBox cb = item as CheckBox;
                    AccessController.EventType _event = cb.Tag as AccessController.EventType;

                    // The opposite default of the display list: only IDs listed in
                    // AlarmNotifications are ticked, so an empty setting leaves every alarm
                    // unticked.
                    if (alarms.Contains(_event.EventID))
                    {
                        cb.IsChecked = true;
                    }
                    else
                    {
                        cb.IsChecked = false;
                    }
                }
            }

            chkEnableAlarmNotifications.IsChecked = AppSettings.Config.Layout.EnableAlarmNotifications;
            chkEnableAudibleAlarmNotifications.IsChecked = AppSettings.Config.Layout.EnableAudibleAlarmNotifications;
            chkEnableVisualAlarmNotifications.IsChecked = AppSettings.Config.Layout.EnableVisualAlarmNotifications;

            // Called directly so the alarm group box's enabled state matches the master checkbox
            // value just restored.
            chkEnableAlarmNotifications_CheckState(null, null);
            #endregion
        }

        /// <summary>
        /// Writes both checkbox lists and the three alarm flags into AppSettings.Config.Layout,
        /// awaits AppSettings.Save, and returns the hidden IDs as strings for btnOk_Click.
        /// </summary>
        async Task<List<string>> SaveLayout()
        {
            List<string> eventArr = new List<string>();

            foreach (object item in spEventList.Children)
            {
                if (item is CheckBox)
                {
                    CheckBox cb = item as CheckBox;
                    AccessController.EventType _event = cb.Tag as AccessController.EventType;

                    // Records an event only when it is unticked, because EventDisplay holds hidden
                    // events.
                    if (!(bool)cb.IsChecked)
                    {
                        eventArr.Add(_event.EventID.ToString());
                    }
                }
            }

            // A null list is created; otherwise the existing list is cleared and refilled, so
            // previously stored IDs do not linger.
            if (AppSettings.Config.Layout.EventDisplay == null)
            {
                AppSettings.Config.Layout.EventDisplay = new List<string>();
            }
            else
            {
                AppSettings.Config.Layout.EventDisplay.Clear();
            }

            AppSettings.Config.Layout.EventDisplay.AddRange(eventArr.ToArray());

            List<string> alarms = new List<string>();
            foreach (object item in spAlarmEventList.Children)
            {
                if (item is CheckBox)
                {
                    CheckBox cb = item as CheckBox;
                    AccessController.EventType _event = cb.Tag as AccessController.EventType;

                    // Unlike the display list, ticked boxes are recorded, because
                    // AlarmNotifications holds the enabled alarms.
                    if (cb.IsChecked == true)
                    {
                        alarms.Add(_event.EventID.ToString());
                    }
                }
            }

            if (AppSettings.Config.Layout.AlarmNotifications == null)
            {
                AppSettings.Config.Layout.AlarmNotifications = new List<string>();
            }
            else
            {
                AppSettings.Config.Layout.AlarmNotifications.Clear();
            }

            AppSettings.Config.Layout.AlarmNotifications.AddRange(alarms.ToArray());
            AppSettings.Config.Layout.EnableAlarmNotifications = chkEnableAlarmNotifications.IsChecked == true;
            AppSettings.Config.Layout.EnableAudibleAlarmNotifications = chkEnableAudibleAlarmNotifications.IsChecked == true;
            AppSettings.Config.Layout.EnableVisualAlarmNotifications = chkEnableVisualAlarmNotifications.IsChecked == true;

            await AppSettings.Save();
            return eventArr;
        }

        /// <summary>
        /// Discards unsaved changes by reloading every checkbox from the stored settings, then
        /// closes both panels.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            RestoreLayout();
            MinimiseAlarmPanel();
            canvas.Visibility = Visibility.Collapsed;
        }
                
        /// <summary>
        /// Saves first and only then closes the panel and raises LayoutChanged, so listeners see
        /// settings that are already persisted; the returned strings are parsed back to ints for
        /// the event.
        /// </summary>
        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            List<string> result = await SaveLayout();
            List<int> eventArr = new List<int>();

            foreach (string item in result)
            {
                int eventId;
                if (Int32.TryParse(item, out eventId))
                {
                    eventArr.Add(eventId);
                }
            }

            MinimiseAlarmPanel();
            canvas.Visibility = Visibility.Collapsed;
            OnLayoutChanged(eventArr);
        }

        /// <summary>
        /// Only opens the drop-down; closing happens through OK or Cancel.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (canvas.Visibility != Visibility.Visible)
            {
                canvas.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Hides the alarm side panel and moves gridMain back to the offset used when only the
        /// event list is shown.
        /// </summary>
        private void MinimiseAlarmPanel()
        {
            spAlarm.Visibility = Visibility.Collapsed;
            Canvas.SetLeft(gridMain, -265);
        }

        /// <summary>
        /// Toggles the alarm side panel and shifts gridMain further left (-505 instead of -265)
        /// while that panel is visible.
        /// </summary>
        private void btnAlarmSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            spAlarm.Visibility = spAlarm.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            Canvas.SetLeft(gridMain, spAlarm.Visibility == Visibility.Visible ? -505 : -265);
        }

        /// <summary>
        /// The alarm group box is enabled only when the master checkbox is exactly true; false or
        /// null disables it.
        /// </summary>
        private void chkEnableAlarmNotifications_CheckState(object sender, RoutedEventArgs e)
        {
            gbAlarmNotifications.IsEnabled = chkEnableAlarmNotifications.IsChecked == true;
        }
    }
}
