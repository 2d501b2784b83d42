/*
 * Filters stored events from one of three tables by optional criteria and returns them in time
 * order. BuildQuery first reduces the criteria to nullable values. For the chosen table it starts
 * from the whole set and adds one Where per value that is present, so a missing criterion leaves
 * that field unfiltered. Alarm and card events come from the access controller data context, and
 * lift events from the lift controller entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AccessControlLibrary.AccessController;
using AccessControlLibrary.LiftController;

namespace AccessControlUI
{
    /// <summary>
    /// The stored-event searches of the Events page, run through the data layer, which passes
    /// every value as a parameter.
    /// </summary>
    public static class SqlSearch
    {
        public enum SearchTable
        {
            AlarmEvents,
            CardEvents,
            ElevatorEvents
        }

        /// <summary>
        /// The events of the table that meet every criterion given (event type, doors, cards,
        /// start, end), oldest first: a List of AlarmEvent, CardSwipeEvent or EventRecord. An empty
        /// door list filters nothing; an empty card list matches no card. Doors don't apply to lift events.
        /// </summary>
        public static object BuildQuery(SearchTable table, SearchEvents.SearchCriteria criteria)
        {
            int? eventId = criteria?.EventSearch?.EventID;
            // A null or empty door list becomes null, so no door filter is added; doors 3 and 5
            // become [3, 5].
            List<int> doorIds = criteria?.DoorSearch?.Count > 0 ? criteria.DoorSearch.Select(door => door.DoorID).ToList() : null;
            // Only a null CardSearch turns the card filter off; an empty one still gives a list,
            // and that list filters.
            List<int> cardNumbers = criteria?.CardSearch != null ? criteria.CardSearch.Select(card => card.CardNumber).ToList() : null;
            DateTime? start = criteria?.StartDateTimeSearch;
            DateTime? end = criteria?.EndDateTimeSearch;

            switch (table)
            {
                case SearchTable.AlarmEvents:
                    using (var db = new AccessControlManager.DynamicAccessControlDataClassesDataContext())
                    {
                        IQueryable<AlarmEvent> alarms = db.AlarmEvents;
                        if (eventId != null) alarms = alarms.Where(x => x.EventID == eventId);
                        // While a door filter is on, rows with no DoorID are dropped.
                        if (doorIds != null) alarms = alarms.Where(x => x.DoorID != null && doorIds.Contains(x.DoorID.Value));
                        // Both bounds are inclusive: with start 08:00 and end 09:00, an event at
                        // exactly 09:00 is kept.
                        if (start != null) alarms = alarms.Where(x => x.Time >= start);
                        if (end != null) alarms = alarms.Where(x => x.Time <= end);
                        // ToList runs the query inside the using block, before the context is
                        // disposed.
                        return alarms.OrderBy(x => x.Time).ToList();
                    }
                case SearchTable.CardEvents:
                    using (var db = new AccessControlManager.DynamicAccessControlDataClassesDataContext())
                    {
                        IQueryable<CardSwipeEvent> swipes = db.CardSwipeEvents;
                        if (eventId != null) swipes = swipes.Where(x => x.EventID == eventId);
                        if (doorIds != null) swipes = swipes.Where(x => x.DoorID != null && doorIds.Contains(x.DoorID.Value));
                        if (cardNumbers != null) swipes = swipes.Where(x => cardNumbers.Contains(x.CardNumber));
                        if (start != null) swipes = swipes.Where(x => x.Time >= start);
                        if (end != null) swipes = swipes.Where(x => x.Time <= end);
                        return swipes.OrderBy(x => x.Time).ToList();
                    }
                // ElevatorEvents and any other value of the enum land here.
                default:
                    using (var db = new LiftControlDatabaseManager.DynamicLiftControllerEntities())
                    {
                        IQueryable<EventRecord> records = db.EventRecords;
                        if (eventId != null) records = records.Where(x => x.EventID == eventId);
                        if (cardNumbers != null) records = records.Where(x => cardNumbers.Contains(x.CardNumber));
                        if (start != null) records = records.Where(x => x.Time >= start);
                        if (end != null) records = records.Where(x => x.Time <= end);
                        return records.OrderBy(x => x.Time).ToList();
                    }
            }
        }
    }
}
