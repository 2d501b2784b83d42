/*
 * Holds the controller sync and reconnect options of the settings and rebuilds them from the
 * settings JSON. Parse starts from a fresh instance with its defaults and overwrites a field only
 * when its key exists under "Controllers" with the expected token type, so a missing or mistyped
 * value keeps its default without any error.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace AccessControlUI.Settings
{
    public class Controllers
    {
        private bool _isSyncSingleController = false;
        private bool _isSyncSingleElevatorController = false;
        /// <summary>
        /// Defaults for a new install and for any key Parse cannot read: syncing all cards and
        /// keeping time up to date are on; the single-controller options and deleting cards before
        /// sync are off.
        /// </summary>
        private bool _isSyncAllCardsToControllers = true;
        private bool _isDeleteCardsBeforeSync = false;
        private bool _isKeepTimeUpToDate = true;
        /// <summary>
        /// Saved as its integer position, since JsonConvert writes enums as numbers by default.
        /// </summary>
        private WhichDevice _syncToWhichController = WhichDevice.DoorAndElevatorControllers;

        private WhenToRefresh _whenToReconnect = WhenToRefresh.Disabled;
        /// <summary>
        /// Defaults to 60. Parse accepts any integer here, including zero or negative values.
        /// </summary>
        private int _whenToReconnect_Interval = 60;
        /// <summary>
        /// Stays at DateTime's default value until it is set or loaded.
        /// </summary>
        private DateTime _whenToReconnect_Time;

        public bool IsSyncSingleController
        {
            get { return _isSyncSingleController; }
            set
            {
                _isSyncSingleController = value;

            }
        }

        public bool IsSyncSingleElevatorController
        {
            get { return _isSyncSingleElevatorController; }
            set
            {
                _isSyncSingleElevatorController = value;

            }
        }

        public bool IsDeleteCardsBeforeSync
        {
            get { return _isDeleteCardsBeforeSync; }
            set
            {
                _isDeleteCardsBeforeSync = value;

            }
        }

        public WhichDevice SyncToWhichController
        {
            get { return _syncToWhichController; }
            set
            {
                _syncToWhichController = value;

            }
        }

        public bool IsSyncAllCardsToControllers
        {
            get { return _isSyncAllCardsToControllers; }
            set
            {
                _isSyncAllCardsToControllers = value;

            }
        }

        public bool IsKeepTimeUpToDate
        {
            get { return _isKeepTimeUpToDate; }
            set
            {
                _isKeepTimeUpToDate = value;

            }
        }

        public WhenToRefresh WhenToReconnect
        {
            get { return _whenToReconnect; }
            set
            {
                _whenToReconnect = value;

            }
        }

        public int WhenToReconnect_Interval
        {
            get { return _whenToReconnect_Interval; }
            set
            {
                _whenToReconnect_Interval = value;

            }
        }

        public DateTime WhenToReconnect_Time
        {
            get { return _whenToReconnect_Time; }
            set
            {
                _whenToReconnect_Time = value;

            }
        }

        /// <summary>
        /// Each key is read independently, so a bad value for one key does not stop the others from
        /// loading. The exception is an integer too large for Int32, which throws from the cast and
        /// aborts the whole parse.
        /// </summary>
        public static Controllers Parse(string json)
        {
            Controllers oRet = new Controllers();

            JObject joSettings = JObject.Parse(json);
            if (joSettings != null)
            {
                JToken jtLayout = joSettings["Controllers"];
                if (jtLayout != null)
                {
                    JToken jtValue = jtLayout["IsSyncSingleController"];
                    if (jtValue != null && jtValue.Type == JTokenType.Boolean)
                        oRet.IsSyncSingleController = (bool)jtValue;

                    jtValue = jtLayout["IsSyncSingleElevatorController"];
                    if (jtValue != null && jtValue.Type == JTokenType.Boolean)
                        oRet.IsSyncSingleElevatorController = (bool)jtValue;

                    jtValue = jtLayout["IsDeleteCardsBeforeSync"];
                    if (jtValue != null && jtValue.Type == JTokenType.Boolean)
                        oRet.IsDeleteCardsBeforeSync = (bool)jtValue;

                    jtValue = jtLayout["SyncToWhichController"];
                    // The cast accepts any integer, so 5 would give a WhichDevice value that has
                    // no named member.
                    if (jtValue != null && jtValue.Type == JTokenType.Integer)
                        oRet.SyncToWhichController = (WhichDevice)(int)jtValue;

                    jtValue = jtLayout["IsSyncAllCardsToControllers"];
                    if (jtValue != null && jtValue.Type == JTokenType.Boolean)
                        oRet.IsSyncAllCardsToControllers = (bool)jtValue;

                    jtValue = jtLayout["IsKeepTimeUpToDate"];
                    if (jtValue != null && jtValue.Type == JTokenType.Boolean)
                        oRet.IsKeepTimeUpToDate = (bool)jtValue;

                    jtValue = jtLayout["WhenToReconnect"];
                    // Same integer rule as SyncToWhichController: 0 is EverydayAt, 1 Periodically,
                    // 2 Disabled.
                    if (jtValue != null && jtValue.Type == JTokenType.Integer)
                        oRet.WhenToReconnect = (WhenToRefresh)(int) jtValue;

                    jtValue = jtLayout["WhenToReconnect_Interval"];
                    if (jtValue != null && jtValue.Type == JTokenType.Integer)
                        oRet.WhenToReconnect_Interval = (int)jtValue;

                    jtValue = jtLayout["WhenToReconnect_Time"];
                    // JObject.Parse turns ISO-formatted date strings, the form a serialized
                    // DateTime takes, into Date tokens by default. Any other string is skipped.
                    if (jtValue != null && jtValue.Type == JTokenType.Date)
                        oRet.WhenToReconnect_Time = (DateTime)jtValue;
                }
            }

            return oRet;
		}

		/// <summary>
		/// Stored as the member's integer position: 0 for both kinds, 1 for door controllers, 2 for
		/// elevator controllers.
		/// </summary>
		public enum WhichDevice
		{
			DoorAndElevatorControllers,
			DoorControllers,
			ElevatorControllers
		}

		/// <summary>
		/// The Description attributes give the display text; the stored value is the integer
		/// position, 0 to 2.
		/// </summary>
		public enum WhenToRefresh
		{
			[Description("Everyday At")]
			EverydayAt,
			[Description("Periodically")]
			Periodically,
			[Description("Disabled")]
			Disabled
		}
	}
}
