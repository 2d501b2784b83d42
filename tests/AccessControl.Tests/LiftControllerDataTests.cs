using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AccessControlLibrary.LiftController;
using ControllerStandIn;
using IxviLio;
using Xunit;
using LiftTimeZone = AccessControlLibrary.LiftController.TimeZone;

namespace AccessControl.Tests
{
    /// <summary>The elevator-side data jobs, through LiftControlDatabaseManager as the application calls it.</summary>
    [Collection("Database")]
    public class LiftControllerDataTests
    {
        /// <summary>
        /// Taking the DatabaseFixture makes xUnit create it before these tests run, and the
        /// Database collection keeps them from running in parallel with other tests in that
        /// collection.
        /// </summary>
        public LiftControllerDataTests(DatabaseFixture database)
        {
        }

        private static Task<LiftController> NewLift(string ip, int floors, int duress = 1234)
        {
            // Each test uses its own IP because AddLiftControllerAsync returns null for an IP
            // already stored. The floors argument sets how many Floor rows are created.
            return LiftControlDatabaseManager.AddLiftControllerAsync(new LiftController
            {
                IpAddress = ip,
                Port = 4370,
                Description = "Lift " + ip,
                SerialNumber = "L-" + ip,
                Enabled = true,
                AlarmTime = 5,
                Duress = duress,
                FirstFloorDelay = 10,
                OpenTime = 2,
                Group = 1
            }, floors);
        }

        [Fact]
        public async Task LiftControllersGetFloorsAndTimeZonesAndDeleteTakesThemAway()
        {
            LiftController lift = await NewLift("10.1.1.1", 32);

            // A second controller with the same IP is refused with null, not an exception.
            Assert.Null(await NewLift("10.1.1.1", 32));
            List<Floor> floors = await LiftControlDatabaseManager.GetFloorsByLiftController(lift.LiftControllerID);
            // The 32 floors come numbered 1 to 32 and described "Floor N", so index 6 is "Floor
            // 7".
            Assert.Equal(Enumerable.Range(1, 32), floors.Select(f => f.FloorNumber));
            Assert.Equal("Floor 7", floors[6].Description);
            List<LiftTimeZone> zones = await LiftControlDatabaseManager.GetTimezonesAsync(lift.LiftControllerID);
            // Each new controller also gets 16 time zones indexed 1 to 16.
            Assert.Equal(Enumerable.Range(1, 16), zones.Select(z => z.TimeZoneIndex));

            lift.Description = "North Lift";
            lift.Direction = new byte[] { 0x0F, 0, 0, 0 };
            await LiftControlDatabaseManager.UpdateLiftControllerAsync(lift);
            LiftController stored = (await LiftControlDatabaseManager.GetLiftControllersAsync()).Single(l => l.LiftControllerID == lift.LiftControllerID);
            Assert.Equal("North Lift", stored.Description);
            Assert.Equal(new byte[] { 0x0F, 0, 0, 0 }, stored.Direction);

            LiftAccessGroup group = await LiftControlDatabaseManager.AddLiftAccessGroup(new LiftAccessGroup { Group = "Lift Staff", AccessGroupID = 1 });
            // One access row ties the group to this controller, so the delete below can be shown
            // to remove it.
            await LiftControlDatabaseManager.UpdateLiftAccess(group.LiftAccessGroupID, lift.LiftControllerID, new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });

            // Deleting reports true and takes the controller's floors, time zones and access rows
            // with it.
            Assert.True(await LiftControlDatabaseManager.DeleteLiftController(lift.LiftControllerID));

            Assert.DoesNotContain(await LiftControlDatabaseManager.GetLiftControllersAsync(), l => l.LiftControllerID == lift.LiftControllerID);
            Assert.Empty(await LiftControlDatabaseManager.GetFloorsByLiftController(lift.LiftControllerID));
            Assert.Empty(await LiftControlDatabaseManager.GetTimezonesAsync(lift.LiftControllerID));
            Assert.DoesNotContain(await LiftControlDatabaseManager.GetLiftAccess(), a => a.LiftControllerID == lift.LiftControllerID);
        }

        [Fact]
        public async Task ANewLiftControllerTakesItsParametersWithAShortDuressPassword()
        {
            LiftController added = await NewLift("10.1.4.1", 32, duress: 123);
            LiftController lift = (await LiftControlDatabaseManager.GetLiftControllersAsync()).Single(l => l.LiftControllerID == added.LiftControllerID);

            // As ElevatorUserControl's Upload Parameters: the stored direction bytes become 64 flags.
            bool[] direction = new BitArray(lift.Direction).Cast<bool>().ToArray();
            using (Controller controller = AccessControlSocketTests.StartController(true))
            using (AccessControlSocket socket = await AccessControlSocketTests.Connect(controller))
            {
                // FirstFloorDelay and OpenTime pass through byte before short, so only their low 8
                // bits are sent. With 10 and 2 nothing is lost.
                Payload reply = await socket.SendInstructionWithResponse(Instruction.Settings.SetElevatorControllerParameter(lift.AlarmOut_InvalidCard,
                    lift.AlarmOut_InvalidTime, (short)(byte)lift.FirstFloorDelay, (short)(byte)lift.OpenTime, lift.Duress, (byte)lift.Group, lift.Direct, direction));

                Assert.Equal(0x06, reply.Response.Data[0]);
                byte[] received = controller.ReceivedCommands.Single();
                // The duress value 123 is expected as bytes 01 23 at offsets 12 and 13, so the
                // digits are padded to 0123 and packed two to a byte.
                Assert.Equal(new byte[] { 0x01, 0x23 }, received.Skip(12).Take(2));
                // A new controller's direction bytes are all zero, so its 64 flags pack back into
                // eight zero bytes at offsets 16 to 23.
                Assert.Equal(new byte[8], received.Skip(16).Take(8));
            }
        }

        [Fact]
        public async Task FloorsAndTimeZonesAreUpdated()
        {
            LiftController lift = await NewLift("10.1.2.1", 32);
            List<Floor> floors = await LiftControlDatabaseManager.GetFloorsByLiftController(lift.LiftControllerID);

            floors[2].Description = "Gym";
            floors[2].Active = false;
            await LiftControlDatabaseManager.UpdateFloor(floors[2]);
            // Removing floor 32 and adding 33 leaves a gap, because floors are not renumbered.
            await LiftControlDatabaseManager.DeleteFloor(floors[31].FloorID);
            await LiftControlDatabaseManager.AddFloor(lift.LiftControllerID, 33);

            List<Floor> after = await LiftControlDatabaseManager.GetFloorsByLiftController(lift.LiftControllerID);
            Assert.Equal(Enumerable.Range(1, 31).Concat(new[] { 33 }), after.Select(f => f.FloorNumber));
            Assert.Equal("Gym", after[2].Description);
            Assert.False(after[2].Active);

            // Index 4 is the fifth time zone, TimeZoneIndex 5.
            LiftTimeZone zone = (await LiftControlDatabaseManager.GetTimezonesAsync(lift.LiftControllerID))[4];
            zone.Enabled = true;
            zone.StartTime = new TimeSpan(6, 0, 0);
            zone.SelectedDays = LiftTimeZone.SelectedDay.Monday | LiftTimeZone.SelectedDay.Friday;
            await LiftControlDatabaseManager.UpdateTimeZone(zone);

            LiftTimeZone updated = (await LiftControlDatabaseManager.GetTimezonesAsync(lift.LiftControllerID))[4];
            Assert.True(updated.Enabled);
            Assert.Equal(new TimeSpan(6, 0, 0), updated.StartTime);
            // SelectedDays reads back as a number, and Monday with Friday is expected to give 34.
            Assert.Equal(34, updated.SelectedDays);
        }

        [Fact]
        public async Task LiftAccessIsOneRowPerGroupAndControllerAndGoesWithItsGroup()
        {
            LiftController lift = await NewLift("10.1.3.1", 32);
            // No other test here uses AccessGroupID 4242, so the lookup by it sees only this
            // group.
            LiftAccessGroup group = await LiftControlDatabaseManager.AddLiftAccessGroup(new LiftAccessGroup { Group = "Residents Lift", AccessGroupID = 4242 });
            group.Group = "Residents";
            await LiftControlDatabaseManager.UpdateLiftAccessGroup(group);

            Assert.Equal("Residents", (await LiftControlDatabaseManager.GetLiftAccessGroupsByAccessGroup(4242)).Single().Group);

            await LiftControlDatabaseManager.UpdateLiftAccess(group.LiftAccessGroupID, lift.LiftControllerID, new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });
            // Writing the same group and controller twice replaces the level instead of adding a
            // row, which Assert.Single below proves with the second value.
            await LiftControlDatabaseManager.UpdateLiftAccess(group.LiftAccessGroupID, lift.LiftControllerID, new byte[] { 7, 0, 0, 0, 0, 0, 0, 0 });

            // The elevator card sync reads the access rows through the dynamic context.
            List<LiftAccess> rows;
            using (var db = new LiftControlDatabaseManager.DynamicLiftControllerEntities())
            {
                rows = db.LiftAccesses.Where(a => a.LiftAccessGroupID == group.LiftAccessGroupID).ToList();
            }
            Assert.Equal(new byte[] { 7, 0, 0, 0, 0, 0, 0, 0 }, Assert.Single(rows).AccessLevel);

            // Deleting the group also removes its access rows.
            Assert.True(await LiftControlDatabaseManager.DeleteLiftAccessGroup(group.LiftAccessGroupID));
            Assert.Empty(await LiftControlDatabaseManager.GetLiftAccessGroupsByAccessGroup(4242));
            Assert.DoesNotContain(await LiftControlDatabaseManager.GetLiftAccess(), a => a.LiftAccessGroupID == group.LiftAccessGroupID);
        }

        [Fact]
        public async Task RecordEventsAreStoredAndAnnounced()
        {
            object announced = null;
            // The handler keeps only the sender, which is where the event passes the inserted
            // list.
            EventHandler handler = (sender, e) => announced = sender;
            LiftControlDatabaseManager.OnRecordEvent += handler;
            try
            {
                var events = new List<EventRecord>
                {
                    new EventRecord { LiftControllerID = 9, FloorID = 3, Reader = 1, CardNumber = 990001, EventID = 1, Time = DateTime.Now }
                };

                // The event is checked right after this call without awaiting, so OnRecordEvent
                // must be raised before InsertRecordEvent returns.
                LiftControlDatabaseManager.InsertRecordEvent(events);

                Assert.Same(events, announced);
                // An event stamped now is found with 0 days and is expected to be absent with 1.
                Assert.Contains(await LiftControlDatabaseManager.GetRecordEventsByDays(0), r => r.CardNumber == 990001 && r.FloorID == 3);
                Assert.DoesNotContain(await LiftControlDatabaseManager.GetRecordEventsByDays(1), r => r.CardNumber == 990001);
            }
            finally
            {
                // OnRecordEvent is static, so the handler is removed even when an assertion fails,
                // or it would keep firing in later tests.
                LiftControlDatabaseManager.OnRecordEvent -= handler;
            }
        }
    }
}
