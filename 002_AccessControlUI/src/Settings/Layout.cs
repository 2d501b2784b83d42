/*
 * Holds the display and notification preferences of the settings and rebuilds them from the
 * settings JSON. Parse starts from the defaults, and each key under "Layout" replaces its field
 * only when present with the expected token type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace AccessControlUI.Settings
{
    public class Layout
    {
        /// <summary>
        /// Both lists start empty rather than null, so a new config serializes them as empty
        /// arrays.
        /// </summary>
        private List<string> _eventDisplay = new List<string>();
        private List<string> _alarmNotifications = new List<string>();
        private bool _enableAlarmNotifications = false;
        private bool _enableVisualAlarmNotifications = false;
        private bool _enableAudibleAlarmNotifications = false;
        private bool _isSyncReminder = true;
        /// <summary>
        /// Both grid values default to 255, the largest byte value.
        /// </summary>
        private byte _recentEventsGridDisplay = 255;
        private byte _userGridDisplay = 255;
        private bool _isWaitWhileSyncing = true;

        public List<string> EventDisplay
        {
            get { return _eventDisplay; }
            set
            {
                _eventDisplay = value;

            }
        }

        public List<string> AlarmNotifications
        {
            get { return _alarmNotifications; }
            set
            {
                _alarmNotifications = value;

            }
        }

        public bool EnableAlarmNotifications
        {
            get { return _enableAlarmNotifications; }
            set
            {
                _enableAlarmNotifications = value;

            }
        }

        public bool EnableVisualAlarmNotifications
        {
            get { return _enableVisualAlarmNotifications; }
            set
            {
                _enableVisualAlarmNotifications = value;

            }
        }

        public bool EnableAudibleAlarmNotifications
        {
            get { return _enableAudibleAlarmNotifications; }
            set
            {
                _enableAudibleAlarmNotifications = value;

            }
        }

        public bool IsSyncReminder
        {
            get { return _isSyncReminder; }
            set
            {
                _isSyncReminder = value;

            }
        }

        public byte RecentEventsGridDisplay
        {
            get { return _recentEventsGridDisplay; }
            set
            {
                _recentEventsGridDisplay = value;

            }
        }

        public byte UserGridDisplay
        {
            get { return _userGridDisplay; }
            set
            {
                _userGridDisplay = value;

            }
        }

        public bool IsWaitWhileSyncing
        {
            get { return _isWaitWhileSyncing; }
            set
            {
                _isWaitWhileSyncing = value;

            }
        }

        /// <summary>
        /// A missing key, or a JSON null in place of an array, leaves that field at its default.
        /// </summary>
        public static Layout Parse(string json)
        {
            Layout oRet = new Layout();

            JObject joSettings = JObject.Parse(json);
            if (joSettings != null)
            {
                JToken jtLayout = joSettings["Layout"];
                if (jtLayout != null)
                {
                    JToken jtValue = jtLayout["EventDisplay"];
                    if (jtValue != null && jtValue.Type == JTokenType.Array)
                        try
                        {
                            // ToObject converts scalar elements such as numbers to their text, but
                            // fails on an element like a nested object. The empty catch then keeps
                            // the default empty list.
                            oRet.EventDisplay = jtValue.ToObject<List<string>>();
                        }
                        catch {}

                    jtValue = jtLayout["AlarmNotifications"];
                    if (jtValue != null && jtValue.Type == JTokenType.Array)
                        try
                        {
                            // Same handling as EventDisplay: a list that cannot be converted is
                            // dropped and the empty default kept.
                            oRet.AlarmNotifications = jtValue.ToObject<List<string>>();
                        }
                        catch {}

                    jtValue = jtLayout["EnableAlarmNotifications"];
                    if (jtValue != null && jtValue.Type == JTokenType.Boolean)
                        oRet.EnableAlarmNotifications = (bool)jtValue;

                    jtValue = jtLayout["EnableVisualAlarmNotifications"];
                    if (jtValue != null && jtValue.Type == JTokenType.Boolean)
                        oRet.EnableVisualAlarmNotifications = (bool)jtValue;

                    jtValue = jtLayout["EnableAudibleAlarmNotifications"];
                    if (jtValue != null && jtValue.Type == JTokenType.Boolean)
                        oRet.EnableAudibleAlarmNotifications = (bool)jtValue;

                    jtValue = jtLayout["IsSyncReminder"];
                    if (jtValue != null && jtValue.Type == JTokenType.Boolean)
                        oRet.IsSyncReminder = (bool)jtValue;

                    jtValue = jtLayout["RecentEventsGridDisplay"];
                    // The byte cast throws on an integer outside 0 to 255 instead of wrapping.
                    // That aborts the whole parse, and AppSettings.Load's catch keeps the previous
                    // Layout.
                    if (jtValue != null && jtValue.Type == JTokenType.Integer)
                        oRet.RecentEventsGridDisplay = (byte)jtValue;

                    jtValue = jtLayout["UserGridDisplay"];
                    // Same range rule as RecentEventsGridDisplay: 300 would throw rather than
                    // becoming 44.
                    if (jtValue != null && jtValue.Type == JTokenType.Integer)
                        oRet.UserGridDisplay = (byte)jtValue;

                    jtValue = jtLayout["IsWaitWhileSyncing"];
                    if (jtValue != null && jtValue.Type == JTokenType.Boolean)
                        oRet.IsWaitWhileSyncing = (bool)jtValue;
                }
            }

            return oRet;
        }
    }
}
