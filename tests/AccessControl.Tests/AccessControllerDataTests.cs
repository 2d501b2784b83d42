/*
 * Exercises the door-side database layer against the SQL Server database that DatabaseFixture
 * prepares. It covers schema creation and connection switching, areas, controllers with their
 * generated doors and time zones, card holders and cards, group door access, stored events, the
 * card-programming query, and script backup and restore. Every test shares one database and the
 * static AccessControlManager and Global state. Each test therefore creates rows with its own IP,
 * card numbers and names, and filters results down to them rather than assuming empty tables. Most
 * tests start from NewController, since doors, time zones and door access all hang off a
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AccessControlLibrary;
using AccessControlLibrary.AccessController;
using Xunit;

namespace AccessControl.Tests
{
    /// <summary>The door-side data jobs, through AccessControlManager and Global as the application calls them.</summary>
    [Collection("Database")]
    public class AccessControllerDataTests
    {
        /// <summary>
        /// Shared by the Database collection; xUnit runs the tests of one collection one at a time,
        /// which keeps the shared static state from being changed concurrently.
        /// </summary>
        private readonly DatabaseFixture database;

        public AccessControllerDataTests(DatabaseFixture database)
        {
            this.database = database;
        }

        private static Controller NewController(string ip, int doors)
        {
            // Only the IP varies between calls. Adding a controller on an IP already in use
            // returns null, as the controllers test checks, so each test picks its own IP.
            return AccessControlManager.AddController("Controller " + ip, new IPEndPoint(IPAddress.Parse(ip), 4370), 0, doors, "SN-" + ip);
        }

        [Fact]
        public async Task ConnectionStringCreatesTheSchemaAndABadOneKeepsThePrevious()
        {
            // FirstStatus holds the result of the fixture's first connection string, which is
            // expected to have built the schema and seeded the event types listed next.
            Assert.Equal(Global.Status.Success, database.FirstStatus);
            Assert.Equal(new[] { 56, 57, 72 }, AccessControlManager.ListEvents().Select(e => e.EventID).OrderBy(id => id));

            // Pointing at a free local port with a two-second connect timeout makes the switch
            // fail quickly, since no server is listening there.
            string badString = $"Data Source=127.0.0.1,{AccessControlSocketTests.FreePort()};User ID=sa;Password=x;Connect Timeout=2";
            Global.Status status = await Global.SetConnectionString(badString);

            Assert.NotEqual(Global.Status.Success, status);
            // After the failed switch, both Global's and AccessControlManager's connection strings
            // still name the previous server and catalog, and queries keep working through them.
            Assert.Equal(new System.Data.SqlClient.SqlConnectionStringBuilder(database.ConnectionString).DataSource, Global.ConnectionString.DataSource);
            Assert.Equal("AccessController", AccessControlManager.ConnectionString.InitialCatalog);
            Assert.NotEmpty(AccessControlManager.ListEvents());
        }

        [Fact]
        public void AreasAreAddedUpdatedAndDeletedWithTheirDoorsDetached()
        {
            Area area = AccessControlManager.AddArea("Lobby");
            area.Description = "Main Lobby";
            AccessControlManager.UpdateArea(area);
            // The pattern match names the new controller inline and takes its first generated
            // door.
            Door door = NewController("10.0.1.1", 2) is Controller c ? AccessControlManager.ListDoorsByController(c.ControllerID)[0] : null;
            door.AreaID = area.AreaID;
            AccessControlManager.UpdateDoor(door);

            Assert.Equal("Main Lobby", AccessControlManager.ListAreas().Single(a => a.AreaID == area.AreaID).Description);
            Assert.Equal(door.DoorID, AccessControlManager.ListDoorsByArea(area.AreaID).Single().DoorID);

            Assert.True(AccessControlManager.DeleteArea(area));

            Assert.DoesNotContain(AccessControlManager.ListAreas(), a => a.AreaID == area.AreaID);
            // Deleting the area keeps the door but sets its AreaID back to null.
            Assert.Null(AccessControlManager.ListDoors().Single(d => d.DoorID == door.DoorID).AreaID);
        }

        [Fact]
        public void ControllersGetTheirDoorsAndTimeZonesAndDeleteTakesThemAway()
        {
            Controller four = NewController("10.0.2.1", 4);
            Controller two = NewController("10.0.2.2", 2);

            // A second controller on an existing IP is refused with null, whatever its door count.
            Assert.Null(NewController("10.0.2.1", 2));
            List<Door> doors = AccessControlManager.ListDoorsByController(four.ControllerID);
            Assert.Equal(new[] { 1, 2, 3, 4 }, doors.Select(d => d.DoorNumber).OrderBy(n => n));
            // Time zones per door depend on the door count: 8 each for four doors and 16 each for
            // two. That makes 32 per controller in both cases.
            Assert.All(doors, d => Assert.Equal(8, AccessControlManager.ListTimeZonesByDoor(d.DoorID).Count));
            Assert.All(AccessControlManager.ListDoorsByController(two.ControllerID), d => Assert.Equal(16, AccessControlManager.ListTimeZonesByDoor(d.DoorID).Count));

            // Raising the door count through UpdateController rebuilds the doors, and each rebuilt
            // door gets the four-door share of 8 zones.
            two.NumberOfDoors = 4;
            AccessControlManager.UpdateController(two);
            List<Door> rebuilt = AccessControlManager.ListDoorsByController(two.ControllerID);
            Assert.Equal(4, rebuilt.Count);
            Assert.All(rebuilt, d => Assert.Equal(8, AccessControlManager.ListTimeZonesByDoor(d.DoorID).Count));

            AccessGroup group = AccessControlManager.AddAccessGroup(new AccessGroup { Group = "Staff", UserCategoryID = 1 });
            // A door access row is added so that the delete below must remove it as well.
            AccessControlManager.UpdateDoorAccess(group.AccessGroupID, four.ControllerID, new Binary(new byte[] { 1, 0, 0, 0 }));

            Assert.True(AccessControlManager.DeleteController(four.ControllerID));

            Assert.Null(AccessControlManager.FindControllerById(four.ControllerID));
            Assert.Empty(AccessControlManager.ListDoorsByController(four.ControllerID));
            // The door list read before the delete lets this check find any time zone still tied
            // to those doors.
            Assert.DoesNotContain(AccessControlManager.ListTimeZones(), t => doors.Any(d => d.DoorID == t.DoorID));
            Assert.Empty(AccessControlManager.ListDoorAccessByController(four.ControllerID));
        }

        [Fact]
        public void DoorsAndTimeZonesAreUpdated()
        {
            Door door = AccessControlManager.ListDoorsByController(NewController("10.0.3.1", 2).ControllerID).First();
            door.Description = "Front Door";
            door.OpenTime = 9;
            door.AlarmIfOpen = true;

            // UpdateDoor returns the stored door, so its result is checked directly and again by
            // reading the list.
            Assert.Equal("Front Door", AccessControlManager.UpdateDoor(door).Description);
            Door stored = AccessControlManager.ListDoors().Single(d => d.DoorID == door.DoorID);
            Assert.Equal(9, stored.OpenTime);
            Assert.True(stored.AlarmIfOpen);

            // TimeZone is written in full because the imported System namespace also declares a
            // TimeZone type.
            AccessControlLibrary.AccessController.TimeZone zone = AccessControlManager.ListTimeZonesByDoor(door.DoorID).Single(t => t.TimeZoneIndex == 2);
            zone.Enabled = true;
            zone.StartTime = new TimeSpan(7, 30, 0);
            zone.EndTime = new TimeSpan(18, 15, 0);
            zone.SelectedDays = 62;
            AccessControlManager.UpdateTimeZone(zone);

            AccessControlLibrary.AccessController.TimeZone updated = AccessControlManager.ListTimeZonesByDoor(door.DoorID).Single(t => t.TimeZoneID == zone.TimeZoneID);
            Assert.True(updated.Enabled);
            Assert.Equal(new TimeSpan(7, 30, 0), updated.StartTime);
            Assert.Equal(new TimeSpan(18, 15, 0), updated.EndTime);
            Assert.Equal(62, updated.SelectedDays);
        }

        [Fact]
        public void CardHoldersCategoriesAndTheirCards()
        {
            UserCategory category = AccessControlManager.AddUserCategory("Residents");
            category.Category = "Tenants";
            Assert.Equal("Tenants", AccessControlManager.UpdateUserCategory(category).Category);

            UserAccess holder = AccessControlManager.AddUserAccess(new UserAccess { Firstname = "Ann", Surname = "Lee", Enabled = true, UserCategoryID = category.UserCategoryID });
            Card card = AccessControlManager.AddCard(700001, new DateTime(2030, 5, 6, 17, 45, 0), holder.UserID, 1);
            AccessControlManager.AddCard(700002, new DateTime(2030, 5, 6), holder.UserID, 1);

            // A card number already in use is refused with null.
            Assert.Null(AccessControlManager.AddCard(700001, DateTime.Today, holder.UserID, 1));
            Assert.Equal(holder.UserID, AccessControlManager.UserAccessByCard(700001).UserID);
            Assert.Single(AccessControlManager.ListUserAccessByCategory(category.UserCategoryID));

            // The time part of the new expiry is dropped: 13:14:15 on the given day is stored as
            // midnight of that day.
            Card updatedCard = AccessControlManager.UpdateCard(card.CardID, true, new DateTime(2031, 1, 2, 13, 14, 15));
            Assert.Equal(new DateTime(2031, 1, 2), updatedCard.ExpiryDate);

            holder.Surname = "Lee-Smith";
            holder.Enabled = false;
            // Disabling the holder also disables every card the holder owns.
            AccessControlManager.UpdateUserAccess(holder);
            Assert.Equal("Lee-Smith", AccessControlManager.ListUserAccess().Single(u => u.UserID == holder.UserID).Surname);
            Assert.All(AccessControlManager.ListCardsByUser(holder.UserID), c => Assert.False(c.Enabled));

            // Deleting the holder removes the holder's cards as well, so the card lookup
            // afterwards finds no one.
            Assert.True(AccessControlManager.DeleteUserAccess(holder.UserID));
            Assert.DoesNotContain(AccessControlManager.ListUserAccess(), u => u.UserID == holder.UserID);
            Assert.Empty(AccessControlManager.ListCardsByUser(holder.UserID));
            Assert.Null(AccessControlManager.UserAccessByCard(700001));
        }

        [Fact]
        public void DoorAccessIsOneRowPerGroupAndControllerAndGoesWithItsGroup()
        {
            Controller controller = NewController("10.0.4.1", 2);
            AccessGroup group = AccessControlManager.AddAccessGroup(new AccessGroup { Group = "Cleaners", UserCategoryID = 1 });

            Assert.True(AccessControlManager.UpdateDoorAccess(group.AccessGroupID, controller.ControllerID, new Binary(new byte[] { 1, 0, 0, 0 })));
            // The second call overwrites the row for the same group and controller instead of
            // adding another, which Single below checks.
            Assert.True(AccessControlManager.UpdateDoorAccess(group.AccessGroupID, controller.ControllerID, new Binary(new byte[] { 3, 0, 0, 0 })));

            DoorAccess access = AccessControlManager.ListDoorAccessByGroup(group.AccessGroupID).Single();
            Assert.Equal(new byte[] { 3, 0, 0, 0 }, access.AccessLevel.ToArray());

            // Deleting the group also removes its door access rows.
            Assert.True(AccessControlManager.DeleteAccessGroup(group.AccessGroupID));
            Assert.Empty(AccessControlManager.ListDoorAccessByGroup(group.AccessGroupID));
            Assert.DoesNotContain(AccessControlManager.ListAccessGroups(), g => g.AccessGroupID == group.AccessGroupID);
        }

        [Fact]
        public void EventsAreStoredAnnouncedAndMergedByTime()
        {
            var swipes = new List<object>();
            var alarms = new List<object>();
            // The handlers keep the sender, which for a swipe is the stored CardSwipeEvent row.
            EventHandler onSwipe = (sender, e) => swipes.Add(sender);
            EventHandler onAlarm = (sender, e) => alarms.Add(sender);
            AccessControlManager.OnCardSwipeEvent += onSwipe;
            AccessControlManager.OnAlarmEvent += onAlarm;
            try
            {
                // Truncating to the start of the hour keeps all three times inside the current
                // hour. The window filter below then drops events stored by other tests.
                DateTime now = DateTime.Now.Date.AddHours(DateTime.Now.Hour);
                // Events are inserted newest first, so the ascending result proves
                // RetrieveRecentEvents merges alarms and swipes and sorts them by time. The last
                // alarm has no door.
                AccessControlManager.InsertAlarmEvent(1, 2, 56, now.AddMinutes(3));
                AccessControlManager.InsertCardSwipeEvent(1, 1, 555, 1, now.AddMinutes(2));
                AccessControlManager.InsertAlarmEvent(1, null, 72, now.AddMinutes(1));

                Assert.IsType<CardSwipeEvent>(swipes.Single());
                Assert.Equal(2, alarms.Count);
                // Each row holds either an alarm or a swipe, and the time is taken from whichever
                // one is set.
                List<DateTime> times = AccessControlManager.RetrieveRecentEvents(0)
                    .Select(r => r.AlarmEvent?.Time ?? r.CardSwipeEvent.Time)
                    .Where(t => t >= now && t <= now.AddMinutes(3)).ToList();
                Assert.Equal(new[] { now.AddMinutes(1), now.AddMinutes(2), now.AddMinutes(3) }, times);
                // With 0 days, the swipe inserted this hour is still returned.
                Assert.Contains(AccessControlManager.ListCardSwipeEventsByDays(0), s => s.CardNumber == 555);
            }
            finally
            {
                // The manager's events are static, so the handlers are removed in finally to keep
                // them from collecting events raised by later tests.
                AccessControlManager.OnCardSwipeEvent -= onSwipe;
                AccessControlManager.OnAlarmEvent -= onAlarm;
            }
        }

        [Fact]
        public async Task CardProgramGivesEachEnabledCardWithItsGroupsAccessLevels()
        {
            Controller controller = NewController("10.0.5.1", 4);
            AccessGroup group = AccessControlManager.AddAccessGroup(new AccessGroup { Group = "Programmed", UserCategoryID = 1 });
            AccessControlManager.UpdateDoorAccess(group.AccessGroupID, controller.ControllerID, new Binary(new byte[] { 5, 0, 0, 0 }));
            UserAccess holder = AccessControlManager.AddUserAccess(new UserAccess { Firstname = "Bo", Surname = "Ray", PIN = "4321", Enabled = true, AccessGroupID = group.AccessGroupID });
            AccessControlManager.AddCard(800001, new DateTime(2032, 2, 3), holder.UserID, 1);
            Card disabled = AccessControlManager.AddCard(800002, new DateTime(2032, 2, 3), holder.UserID, 1);
            // The second card is disabled after it is created, so only the first should be
            // programmed.
            AccessControlManager.UpdateCard(disabled.CardID, false, disabled.ExpiryDate);

            // CardProgramAsync covers every controller in the shared database, so the results are
            // narrowed to this test's controller.
            List<AccessControlManager.CardsToProgram> cards = (await AccessControlManager.CardProgramAsync()).Where(c => c.ControllerID == controller.ControllerID).ToList();

            AccessControlManager.CardsToProgram card = Assert.Single(cards);
            Assert.Equal(800001, card.CardNumber);
            // Name is built from first name, a space and surname, and PIN is taken from the
            // holder.
            Assert.Equal("Bo Ray", card.Name);
            Assert.Equal("4321", card.PIN);
            Assert.Equal(new DateTime(2032, 2, 3), card.ExpiryDate);
            Assert.Equal(new byte[] { 5, 0, 0, 0 }, card.AccessLevel);
        }

        [Fact]
        public async Task CardProgramJoinsTheCommunalGroupsAccess()
        {
            Controller controller = NewController("10.0.5.2", 4);
            AccessGroup flat = AccessControlManager.AddAccessGroup(new AccessGroup { Group = "Flat 1", UserCategoryID = 1 });
            AccessGroup gym = AccessControlManager.AddAccessGroup(new AccessGroup { Group = "Gym", UserCategoryID = -99 });
            AccessControlManager.UpdateDoorAccess(flat.AccessGroupID, controller.ControllerID, new Binary(new byte[] { 1, 0, 0, 0 }));
            AccessControlManager.UpdateDoorAccess(gym.AccessGroupID, controller.ControllerID, new Binary(new byte[] { 6, 0, 0, 0 }));
            // The gym group is set as CommunalAccessGroupID on both holders; only the first also
            // has a main group.
            UserAccess resident = AccessControlManager.AddUserAccess(new UserAccess { Firstname = "Flat", Surname = "Gym", Enabled = true, AccessGroupID = flat.AccessGroupID, CommunalAccessGroupID = gym.AccessGroupID });
            AccessControlManager.AddCard(810001, new DateTime(2032, 2, 3), resident.UserID, 1);
            UserAccess member = AccessControlManager.AddUserAccess(new UserAccess { Firstname = "Only", Surname = "Gym", Enabled = true, CommunalAccessGroupID = gym.AccessGroupID });
            AccessControlManager.AddCard(810002, new DateTime(2032, 2, 3), member.UserID, 1);

            List<AccessControlManager.CardsToProgram> cards = (await AccessControlManager.CardProgramAsync()).Where(c => c.ControllerID == controller.ControllerID).OrderBy(c => c.CardNumber).ToList();

            Assert.Equal(new[] { 810001, 810002 }, cards.Select(c => c.CardNumber));
            // The resident's level joins the flat's 1 and the gym's 6 into 7, which holds the bits
            // of both. The holder with only the communal group gets the gym's 6 alone.
            Assert.Equal(new byte[] { 7, 0, 0, 0 }, cards[0].AccessLevel);
            Assert.Equal(new byte[] { 6, 0, 0, 0 }, cards[1].AccessLevel);
        }

        [Fact]
        public async Task ScriptsRunAndABackupRestoresTheSameRows()
        {
            string connection = Global.ConnectionString.ConnectionString;
            // Scripts are split at GO lines. ExecuteSqlCommand returns true for a script that runs
            // and false when a batch names a missing table.
            Assert.True(await Global.ExecuteSqlCommand(connection, "USE [AccessController]\nGO\nSELECT COUNT(*) FROM [dbo].[Area]\nGO\n"));
            Assert.False(await Global.ExecuteSqlCommand(connection, "USE [AccessController]\nGO\nSELECT * FROM [dbo].[NoSuchTable]\nGO\n"));

            AccessControlManager.AddArea("Car Park");
            // The apostrophe checks that scripted values are quoted, so the restore script still
            // parses.
            AccessControlManager.AddArea("Roof's Edge");
            List<Area> before = AccessControlManager.ListAreas();

            // The backup maps table names to script lines; swipe events are left out while
            // EventType is kept.
            Dictionary<string, List<string>> backup = await Global.ScriptFromDatabase(connection, "AccessController", false, true);
            Assert.DoesNotContain("CardSwipeEvent", backup.Keys);
            Assert.Contains("EventType", backup.Keys);

            // The Settings page's restore: delete the table, then replay its script.
            Assert.True(await Global.ExecuteSqlCommand(connection, "USE [AccessController]\nGO\nDELETE FROM [dbo].[Area]\nGO\n"));
            Assert.Empty(AccessControlManager.ListAreas());
            // Replaying the Area lines between a USE and a GO puts the deleted rows back.
            Assert.True(await Global.ExecuteSqlCommand(connection, "USE [AccessController]\nGO\n" + string.Join("\n", backup["Area"]) + "\nGO\n"));

            List<Area> after = AccessControlManager.ListAreas();
            // Joining ID with description and comparing in order shows the restore kept the
            // original IDs, not just the values.
            Assert.Equal(before.Select(a => a.AreaID + a.Description), after.Select(a => a.AreaID + a.Description));
            // An area added after the restore gets an ID above every restored one, so identity
            // numbering continues past the restored rows.
            Assert.True(AccessControlManager.AddArea("After Restore").AreaID > before.Max(a => a.AreaID));
        }
    }
}
