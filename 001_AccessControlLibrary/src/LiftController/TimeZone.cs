/*
 * Holds one stored access schedule of a lift controller: a daily StartTime-to-EndTime window that
 * applies on the days whose bits are set in SelectedDays.
 */
using System;

namespace AccessControlLibrary.LiftController
{
    /// <summary>
    /// One of a lift controller's 16 access schedules.
    /// </summary>
    public class TimeZone
    {
        /// <summary>The bits of SelectedDays.</summary>
        public static class SelectedDay
        {
            /// <summary>
            /// Each day has its own bit, so days combine with OR and are tested with AND; Monday
            /// and Friday give 2 | 32 = 34, and 34 &amp; Wednesday is 0.
            /// </summary>
            public const int Sunday = 1;
            public const int Monday = 2;
            public const int Tuesday = 4;
            public const int Wednesday = 8;
            public const int Thursday = 16;
            public const int Friday = 32;
            public const int Saturday = 64;
            public const int Holiday = 128;
        }

        public int TimeZoneID { get; set; }

        public int LiftControllerID { get; set; }

        public int TimeZoneIndex { get; set; }

        public int Group { get; set; }

        public int VerificationMode { get; set; }

        public string Description { get; set; }

        public bool Enabled { get; set; }

        public TimeSpan StartTime { get; set; }

        public TimeSpan EndTime { get; set; }

        public DateTime ValidDate { get; set; }

        public int SelectedDays { get; set; }
    }
}
