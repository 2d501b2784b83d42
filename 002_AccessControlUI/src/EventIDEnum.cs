namespace AccessControlUI
{
    /// <summary>
    /// Event codes of a card swipe record (its EventID byte). These are the controllers' own
    /// codes; the application names no values for them, so these are chosen distinct from the
    /// codes it does name (EventDisplayMenu's alarm list and the 56, 57 and 72 alarms).
    /// </summary>
    public static class EventIDEnum
    {
        public const byte UnauthorisedAccessTimeZoneError = 10;
        public const byte AuthorisedAccessTimeZoneError = 11;
        public const byte AuthorisedAccessTimeZoneError_SuppressAlarmOutput = 12;
    }
}
