/*
 * Runs the elevator-side create, read, update and delete jobs, each on a new
 * DynamicLiftControllerEntities context that is disposed when the call ends, so no entity stays
 * tracked between calls. Adding a controller saves it first to get its generated ID, then saves
 * its floors and sixteen time zones under that ID. Deleting a controller or a lift access group
 * also removes the rows that point at it by ID. Write methods catch every exception, log it
 * through Log and return null or false, while the plain read methods let exceptions reach the
 * caller. InsertRecordEvent stores lift events and then raises the static OnRecordEvent.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using VelraVia;

namespace AccessControlLibrary.LiftController
{
    /// <summary>
    /// Every elevator-side data job: lift controllers with their floors and time zones, lift
    /// access groups and their access per controller, and lift events.
    /// </summary>
    public static class LiftControlDatabaseManager
    {
        /// <summary>
        /// Raised after lift events are stored; the sender is the stored List&lt;EventRecord&gt;.
        /// </summary>
        public static event EventHandler OnRecordEvent;

        /// <summary>
        /// The context on the connection string that Global.SetConnectionString keeps, with the
        /// catalog LiftController.
        /// </summary>
        public class DynamicLiftControllerEntities : LiftControllerEntities
        {
            public DynamicLiftControllerEntities() : base()
            {
                // base() builds the context, then the connection string is replaced before any
                // query opens the connection. Server and credentials are copied from
                // Global.ConnectionString, and only the catalog is set to LiftController.
                Database.Connection.ConnectionString = new SqlConnectionStringBuilder(Global.ConnectionString.ConnectionString) { InitialCatalog = "LiftController" }.ConnectionString;
            }
        }

        /// <summary>
        /// Every catch block in this class sends its exception here, passing this assembly and the
        /// exception, with null as the third argument.
        /// </summary>
        private static void Log(Exception ex)
        {
            Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex, null);
        }

        #region Lift Controllers

        /// <summary>
        /// There is no try/catch here, so a connection or query failure throws to the caller
        /// instead of returning null. The list is fully loaded before the context is disposed, so
        /// it can be used after the call.
        /// </summary>
        public static async Task<List<LiftController>> GetLiftControllersAsync()
        {
            using (var db = new DynamicLiftControllerEntities())
            {
                return await db.LiftControllers.ToListAsync();
            }
        }

        /// <summary>
        /// Adds the controller with floors 1..maxFloors and its 16 time zones. Null when another
        /// lift controller has the same IP address, or on failure.
        /// </summary>
        public static async Task<LiftController> AddLiftControllerAsync(LiftController controller, int maxFloors)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    // Matches on IpAddress only, so a second controller on the same address with a
                    // different Port still counts as a duplicate and nothing is written.
                    if (await db.LiftControllers.FirstOrDefaultAsync(x => x.IpAddress == controller.IpAddress) != null)
                        return null;

                    // A controller passed without Direction gets eight zero bytes (64 bits, all
                    // clear); a controller that already has an array keeps it.
                    controller.Direction = controller.Direction ?? new byte[8];
                    db.LiftControllers.Add(controller);
                    // This first save inserts the controller, and the database-generated
                    // LiftControllerID is written back into controller. The floors and time zones
                    // below need that ID, so this save must come before them.
                    await db.SaveChangesAsync();

                    // Floors are numbered from 1 to maxFloors inclusive: maxFloors 3 adds Floor 1,
                    // Floor 2 and Floor 3, and 0 or less adds none.
                    for (int i = 1; i <= maxFloors; i++)
                    {
                        db.Floors.Add(NewFloor(controller.LiftControllerID, i));
                    }
                    // Slot 1 is an enabled all-day schedule; the others are disabled, as on the
                    // door side.
                    for (int i = 0; i < 16; i++)
                    {
                        // TimeZoneIndex runs from 1 to 16 as i runs from 0 to 15. For example, i =
                        // 0 gives index 1, "24/7 Access", enabled, 00:00 to 23:59, and i = 5 gives
                        // index 6, "Access Schedule 6", disabled, 12:00 to 23:59. Every slot gets
                        // Group 1, VerificationMode 1 and SelectedDays 255.
                        db.TimeZones.Add(new TimeZone
                        {
                            LiftControllerID = controller.LiftControllerID,
                            TimeZoneIndex = i + 1,
                            Group = 1,
                            VerificationMode = 1,
                            Description = i == 0 ? "24/7 Access" : "Access Schedule " + (i + 1),
                            Enabled = i == 0,
                            StartTime = i == 0 ? new TimeSpan(0, 0, 0) : new TimeSpan(12, 0, 0),
                            EndTime = new TimeSpan(23, 59, 0),
                            ValidDate = new DateTime(2099, 1, 1),
                            SelectedDays = 255
                        });
                    }
                    await db.SaveChangesAsync();
                    // Returns the caller's own instance, which now carries its generated ID.
                    return controller;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return null;
            }
        }

        public static async Task<LiftController> UpdateLiftControllerAsync(LiftController controller)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    // The stored row is loaded and tracked, and only the fields copied below can
                    // change. LiftControllerID, isConnected and ControllerTime are not copied.
                    LiftController stored = await db.LiftControllers.FirstOrDefaultAsync(x => x.LiftControllerID == controller.LiftControllerID);
                    // For an unknown ID nothing is saved and null is returned.
                    if (stored == null)
                        return null;

                    stored.Description = controller.Description;
                    stored.SerialNumber = controller.SerialNumber;
                    stored.IpAddress = controller.IpAddress;
                    stored.Port = controller.Port;
                    stored.Enabled = controller.Enabled;
                    stored.AlarmOut_InvalidCard = controller.AlarmOut_InvalidCard;
                    stored.AlarmOut_InvalidTime = controller.AlarmOut_InvalidTime;
                    stored.Direct = controller.Direct;
                    stored.Duress = controller.Duress;
                    stored.AlarmTime = controller.AlarmTime;
                    stored.FirstFloorDelay = controller.FirstFloorDelay;
                    stored.OpenTime = controller.OpenTime;
                    stored.Group = controller.Group;
                    // Direction is assigned by reference, so the stored row takes the caller's
                    // array as given, null included.
                    stored.Direction = controller.Direction;
                    await db.SaveChangesAsync();
                    // Returns the row loaded here, not the argument.
                    return stored;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return null;
            }
        }

        /// <summary>Deletes the controller with its floors, time zones and lift access.</summary>
        public static async Task<bool> DeleteLiftController(int liftControllerId)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    LiftController stored = await db.LiftControllers.FirstOrDefaultAsync(x => x.LiftControllerID == liftControllerId);
                    if (stored == null)
                        return false;

                    // Floors, time zones and lift access rows are matched by LiftControllerID and
                    // removed in the same SaveChanges as the controller, so they all go in one
                    // transaction.
                    db.LiftControllers.Remove(stored);
                    // RemoveRange enumerates the query, so each matching row is loaded before it
                    // is marked for deletion.
                    db.Floors.RemoveRange(db.Floors.Where(x => x.LiftControllerID == liftControllerId));
                    db.TimeZones.RemoveRange(db.TimeZones.Where(x => x.LiftControllerID == liftControllerId));
                    db.LiftAccesses.RemoveRange(db.LiftAccesses.Where(x => x.LiftControllerID == liftControllerId));
                    await db.SaveChangesAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return false;
            }
        }

        #endregion
        #region Floors

        /// <summary>
        /// Shared by AddLiftControllerAsync and AddFloor so that both build floors the same way:
        /// the description is "Floor " followed by the number (7 gives "Floor 7"), and Active is
        /// true.
        /// </summary>
        private static Floor NewFloor(int liftControllerId, int floorNumber)
        {
            return new Floor { LiftControllerID = liftControllerId, FloorNumber = floorNumber, Description = "Floor " + floorNumber, Active = true };
        }

        public static async Task<Floor> AddFloor(int liftControllerId, int floorNumber)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    // Add returns the entity it was given, and after SaveChanges that entity
                    // carries the generated FloorID.
                    Floor floor = db.Floors.Add(NewFloor(liftControllerId, floorNumber));
                    await db.SaveChangesAsync();
                    return floor;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return null;
            }
        }

        public static async Task<Floor> UpdateFloor(Floor floor)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    Floor stored = await db.Floors.FirstOrDefaultAsync(x => x.FloorID == floor.FloorID);
                    if (stored == null)
                        return null;

                    // Only Description and Active can be updated; FloorNumber and LiftControllerID
                    // keep their stored values.
                    stored.Description = floor.Description;
                    stored.Active = floor.Active;
                    await db.SaveChangesAsync();
                    return stored;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return null;
            }
        }

        public static async Task<bool> DeleteFloor(int floorId)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    Floor stored = await db.Floors.FirstOrDefaultAsync(x => x.FloorID == floorId);
                    if (stored == null)
                        return false;

                    db.Floors.Remove(stored);
                    await db.SaveChangesAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return false;
            }
        }

        public static async Task<List<Floor>> GetFloors()
        {
            using (var db = new DynamicLiftControllerEntities())
            {
                // Returns every controller's floors, in no defined order.
                return await db.Floors.ToListAsync();
            }
        }

        /// <summary>Ordered by FloorNumber, so a floor's index is its number less one.</summary>
        public static async Task<List<Floor>> GetFloorsByLiftController(int liftControllerId)
        {
            using (var db = new DynamicLiftControllerEntities())
            {
                // Sorted by FloorNumber ascending within one controller; an unknown controller ID
                // gives an empty list.
                return await db.Floors.Where(x => x.LiftControllerID == liftControllerId).OrderBy(x => x.FloorNumber).ToListAsync();
            }
        }

        #endregion
        #region Time Zones

        /// <summary>The controller's time zones ordered by TimeZoneIndex.</summary>
        public static async Task<List<TimeZone>> GetTimezonesAsync(int liftControllerId)
        {
            using (var db = new DynamicLiftControllerEntities())
            {
                // An unknown controller gives an empty list. A controller added by
                // AddLiftControllerAsync has indexes 1 to 16.
                return await db.TimeZones.Where(x => x.LiftControllerID == liftControllerId).OrderBy(x => x.TimeZoneIndex).ToListAsync();
            }
        }

        public static async Task<TimeZone> UpdateTimeZone(TimeZone timeZone)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    TimeZone stored = await db.TimeZones.FirstOrDefaultAsync(x => x.TimeZoneID == timeZone.TimeZoneID);
                    if (stored == null)
                        return null;

                    // Copies the schedule fields onto the stored row. TimeZoneIndex and
                    // LiftControllerID are left as stored, so a slot cannot change its position or
                    // its controller.
                    stored.Description = timeZone.Description;
                    stored.Enabled = timeZone.Enabled;
                    stored.Group = timeZone.Group;
                    stored.VerificationMode = timeZone.VerificationMode;
                    stored.StartTime = timeZone.StartTime;
                    stored.EndTime = timeZone.EndTime;
                    stored.ValidDate = timeZone.ValidDate;
                    stored.SelectedDays = timeZone.SelectedDays;
                    await db.SaveChangesAsync();
                    return stored;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return null;
            }
        }

        #endregion
        #region Lift Access Groups

        public static async Task<List<LiftAccessGroup>> GetLiftAccessGroups()
        {
            using (var db = new DynamicLiftControllerEntities())
            {
                return await db.LiftAccessGroups.ToListAsync();
            }
        }

        public static async Task<List<LiftAccessGroup>> GetLiftAccessGroupsByAccessGroup(int accessGroupId)
        {
            using (var db = new DynamicLiftControllerEntities())
            {
                // Filters on each lift group's AccessGroupID, which ties it to an access group by
                // value.
                return await db.LiftAccessGroups.Where(x => x.AccessGroupID == accessGroupId).ToListAsync();
            }
        }

        public static async Task<LiftAccessGroup> AddLiftAccessGroup(LiftAccessGroup group)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    // Add followed by SaveChanges fills the generated key into the caller's group,
                    // which is then returned.
                    db.LiftAccessGroups.Add(group);
                    await db.SaveChangesAsync();
                    return group;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return null;
            }
        }

        public static async Task<LiftAccessGroup> UpdateLiftAccessGroup(LiftAccessGroup group)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    LiftAccessGroup stored = await db.LiftAccessGroups.FirstOrDefaultAsync(x => x.LiftAccessGroupID == group.LiftAccessGroupID);
                    if (stored == null)
                        return null;

                    // Only Group and AccessGroupID are copied onto the stored row.
                    stored.Group = group.Group;
                    stored.AccessGroupID = group.AccessGroupID;
                    await db.SaveChangesAsync();
                    return stored;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return null;
            }
        }

        /// <summary>Deletes the group with its lift access rows.</summary>
        public static async Task<bool> DeleteLiftAccessGroup(int liftAccessGroupId)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    LiftAccessGroup stored = await db.LiftAccessGroups.FirstOrDefaultAsync(x => x.LiftAccessGroupID == liftAccessGroupId);
                    if (stored == null)
                        return false;

                    // The group and its lift access rows are removed in one SaveChanges.
                    db.LiftAccessGroups.Remove(stored);
                    db.LiftAccesses.RemoveRange(db.LiftAccesses.Where(x => x.LiftAccessGroupID == liftAccessGroupId));
                    await db.SaveChangesAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return false;
            }
        }

        #endregion
        #region Lift Access

        public static async Task<List<LiftAccess>> GetLiftAccess()
        {
            using (var db = new DynamicLiftControllerEntities())
            {
                return await db.LiftAccesses.ToListAsync();
            }
        }

        /// <summary>
        /// Upsert keyed on (LiftAccessGroupID, LiftControllerID), as UpdateDoorAccess does on the
        /// door side.
        /// </summary>
        public static async Task<bool> UpdateLiftAccess(int liftAccessGroupId, int liftControllerId, byte[] accessLevel)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    // Looks up the row for this group and controller pair and adds one when none
                    // exists. For example, group 4 on controller 2 with no row gets a new row
                    // holding accessLevel, and a later call with other bytes replaces AccessLevel
                    // on that same row.
                    LiftAccess stored = await db.LiftAccesses.FirstOrDefaultAsync(x => x.LiftAccessGroupID == liftAccessGroupId && x.LiftControllerID == liftControllerId);
                    if (stored == null)
                        db.LiftAccesses.Add(new LiftAccess { LiftAccessGroupID = liftAccessGroupId, LiftControllerID = liftControllerId, AccessLevel = accessLevel });
                    else
                        stored.AccessLevel = accessLevel;
                    await db.SaveChangesAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                return false;
            }
        }

        #endregion
        #region Events

        /// <summary>
        /// days is added to today's midnight, so 0 gives today's events and -1 those since
        /// yesterday.
        /// </summary>
        public static async Task<List<EventRecord>> GetRecordEventsByDays(int days)
        {
            // DateTime.Now.Date is local midnight, and days is added to it. Called at 15:00 with
            // days -7, since is midnight seven days back; a positive days points into the future.
            DateTime since = DateTime.Now.Date.AddDays(days);
            using (var db = new DynamicLiftControllerEntities())
            {
                // Keeps events whose Time is at or after since, so an event stamped exactly at
                // midnight is included.
                return await db.EventRecords.Where(x => x.Time >= since).ToListAsync();
            }
        }

        /// <summary>Stores the events, then raises OnRecordEvent with them as sender.</summary>
        public static List<EventRecord> InsertRecordEvent(List<EventRecord> events)
        {
            try
            {
                using (var db = new DynamicLiftControllerEntities())
                {
                    // Synchronous, unlike the other methods; the whole batch is inserted in one
                    // SaveChanges.
                    db.EventRecords.AddRange(events);
                    db.SaveChanges();
                }
                // Raised only after the save succeeds and the context is disposed. Invoke is
                // synchronous, so handlers run on the calling thread before the list is returned.
                OnRecordEvent?.Invoke(events, new EventArgs());
                return events;
            }
            catch (Exception ex)
            {
                Log(ex);
                // When the save fails, the event is not raised and null is returned.
                return null;
            }
        }

        #endregion
    }
}
