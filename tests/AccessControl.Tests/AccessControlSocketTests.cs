/*
 * Drives AccessControlSocket against the in-process Controller over loopback TCP and checks what
 * each side sees: parsed door and elevator heartbeats, acknowledged or retried commands, swipe and
 * alarm records raised as events and acknowledged, batched card uploads, and reconnection. Each
 * test takes a fresh port from FreePort and configures the controller through StartController's
 * setUp before it starts. It then opens the socket through Connect, which returns only once a
 * heartbeat has arrived. The controller keeps the raw frames, acknowledged serials and cards it
 * received, so assertions compare what the socket sent with what arrived. WaitFor turns these
 * asynchronous arrivals into polled assertions with a deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ControllerStandIn;
using IxviLio;
using Xunit;

namespace AccessControl.Tests
{
    public class AccessControlSocketTests
    {
        /// <summary>
        /// Binding to port 0 makes the operating system choose an unused loopback port. The
        /// listener is stopped at once so the caller can bind the same number.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds or the deadline passes, then asserts the
        /// condition once more. A test therefore fails only if the condition is still false after
        /// the timeout.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        internal static Controller StartController(bool isElevator, Action<Controller> setUp = null)
        {
            var controller = new Controller(isElevator, FreePort());
            // Settings must be applied before Start so that the first status the controller sends
            // already carries them.
            setUp?.Invoke(controller);
            controller.Start();
            return controller;
        }

        // Connects as ControllerUserControl and ElevatorUserControl do, and waits for the first heartbeat.
        internal static async Task<AccessControlSocket> Connect(Controller controller, List<HeartbeatResponse> heartbeats = null)
        {
            // The 7 given here is the value the heartbeat and swipe assertions expect back as
            // ControllerID. The socket's controller type is set to match the kind the controller
            // runs as.
            var socket = new AccessControlSocket("127.0.0.1", controller.Port, controller.IsElevator ? ControllerTypeEnum.Elevator : ControllerTypeEnum.Door, true, 7);
            // A caller's list is reused so the test can read the heartbeats afterwards; otherwise
            // a private list serves only the wait below.
            var received = heartbeats ?? new List<HeartbeatResponse>();
            // Subscribing before Connect ensures the heartbeat sent right after the link opens is
            // not missed.
            socket.Heartbeat += (sender, heartbeat) => received.Add(heartbeat);
            await socket.Connect();
            // Returning only after a heartbeat and the Connected state means every test starts on
            // a link that has already exchanged data.
            WaitFor(() => received.Count > 0 && socket.ConnectionStatus == ConnectionStateEnum.Connected);
            return socket;
        }

        [Fact]
        public async Task DoorControllerHeartbeatCarriesItsFunctions()
        {
            // ControllerType 0x02 is the setting under which the test expects two doors and the
            // name function. DoorRelays 0x02 sets bit 1, which maps to the second door's relay and
            // gives Deactivated, Activated.
            using (Controller controller = StartController(false, c => { c.ControllerType = 0x02; c.BatchSize = 12; c.DoorRelays = 0x02; }))
            {
                var heartbeats = new List<HeartbeatResponse>();
                using (AccessControlSocket socket = await Connect(controller, heartbeats))
                {
                    var heartbeat = Assert.IsType<DoorControllerHeartbeat>(heartbeats[0]);
                    Assert.Equal(7, heartbeat.ControllerID);
                    Assert.Equal(2, heartbeat.ControllerFunctions.DoorCount);
                    Assert.Equal(12, heartbeat.ControllerFunctions.MaxBatchCardUpload);
                    Assert.True(heartbeat.ControllerFunctions.NameFunction);
                    Assert.Equal(new[] { RelayEnum.RelayDeactivated, RelayEnum.RelayActivated }, heartbeat.ControllerFunctions.DoorRelayState.ToArray());
                    // Serial is checked after Connect has returned, so it is already in place once
                    // the first heartbeat has come in.
                    Assert.Equal("SD0001", socket.Serial);
                }
            }
        }

        [Fact]
        public async Task ElevatorControllerHeartbeatCarriesTheFloorRelays()
        {
            // Eight bytes give 64 floor bits, lowest bit first within each byte. 0x05 sets bits 0
            // and 2 of byte 0, giving floors 0 and 2. 0x80 sets bit 7 of byte 7, which is index
            // 7*8+7 = 63.
            using (Controller controller = StartController(true, c => c.FloorRelays = new byte[] { 0x05, 0, 0, 0, 0, 0, 0, 0x80 }))
            {
                var heartbeats = new List<HeartbeatResponse>();
                using (AccessControlSocket socket = await Connect(controller, heartbeats))
                {
                    var heartbeat = Assert.IsType<ElevatorControllerHeartbeat>(heartbeats[0]);
                    List<RelayEnum> relays = heartbeat.ElevatorRelayState;
                    Assert.Equal(64, relays.Count);
                    Assert.Equal(new[] { 0, 2, 63 }, Enumerable.Range(0, 64).Where(i => relays[i] == RelayEnum.RelayActivated));
                    Assert.Equal(10, socket.Tag);
                }
            }
        }

        [Fact]
        public async Task CommandComesBackAcknowledged()
        {
            using (Controller controller = StartController(false))
            using (AccessControlSocket socket = await Connect(controller))
            {
                // SendInstructionWithResponse awaits the controller's matching reply; Response
                // stays null when none comes, as the retry test shows.
                Payload reply = await socket.SendInstructionWithResponse(Instruction.Control.Open(1));

                Assert.NotNull(reply.Response);
                // The first data byte is expected to be 0x06, the value this suite treats as an
                // acknowledgement. OrganisedData echoes the door the command named.
                Assert.Equal(0x06, reply.Response.Data[0]);
                Assert.Equal(1, reply.Response.OrganisedData.Door);
                // Single proves the command went out exactly once when the reply came in time.
                // Byte 2 of the raw frame is expected to hold 0x2C for Open, and byte 4 the door
                // number.
                byte[] received = controller.ReceivedCommands.Single();
                Assert.Equal(0x2C, received[2]);
                Assert.Equal(1, received[4]);
            }
        }

        [Fact]
        public async Task UploadParametersReachTheDoorControllerAsSent()
        {
            using (Controller controller = StartController(false, c => c.ControllerType = 0x02))
            using (AccessControlSocket socket = await Connect(controller))
            {
                // As ControllerUserControl's Upload Parameters: the controller, then each door with its time zones.
                var payloads = new List<Payload> { Instruction.Settings.SetDoorControllerParameter(10, 5, 1, 1234) };
                // Two doors with three payloads each, plus the controller payload, make seven
                // frames.
                for (byte door = 1; door <= 2; door++)
                {
                    payloads.Add(Instruction.Settings.SetDoorParameter(door, 5, 10, true, true, false, true, false, true, 30));
                    payloads.Add(Instruction.ScheduleControl.DeleteAccessScheduleByDoor(door));
                    payloads.Add(Instruction.ScheduleControl.AddAccessScheduleByDoor(door, 1, TimeSpan.Zero, new TimeSpan(23, 59, 0), true, true, true, true, true, false, false, false, VerificationMode.SingleCard, false, new DateTime(2099, 1, 1)));
                }

                // Each payload is awaited before the next is sent, so the controller receives them
                // in list order.
                foreach (Payload payload in payloads)
                {
                    Assert.Equal(0x06, (await socket.SendInstructionWithResponse(payload)).Response.Data[0]);
                }
                // Comparing each payload's Request bytes with the recorded frames checks that
                // every frame arrived unaltered, exactly once, and in sending order.
                Assert.Equal(payloads.Select(p => p.Request), controller.ReceivedCommands);
            }
        }

        [Fact]
        public async Task DoorCommandsFromATileShowInTheNextStatus()
        {
            // A one-second heartbeat keeps fresh status frames coming, so NextStatus never waits
            // long.
            using (Controller controller = StartController(false, c => c.HeartbeatInterval = TimeSpan.FromSeconds(1)))
            {
                var heartbeats = new List<HeartbeatResponse>();
                using (AccessControlSocket socket = await Connect(controller, heartbeats))
                {
                    // Notes how many heartbeats have arrived and waits for one more. The returned
                    // status therefore came in after every command awaited before the call had
                    // been acknowledged.
                    ControllerFunctions NextStatus()
                    {
                        int seen = heartbeats.Count;
                        WaitFor(() => heartbeats.Count > seen);
                        return ((DoorControllerHeartbeat)heartbeats.Last()).ControllerFunctions;
                    }

                    await socket.SendInstructionWithResponse(Instruction.Control.Open(2));
                    await socket.SendInstructionWithResponse(Instruction.Control.Lock(3));
                    ControllerFunctions opened = NextStatus();

                    await socket.SendInstructionWithResponse(Instruction.Control.Close(2));
                    ControllerFunctions closed = NextStatus();

                    // Four entries per list show the controller reports four doors by default.
                    // Door numbers start at 1 and list indexes at 0, so Open(2) activates relay
                    // index 1 and Lock(3) locks index 2.
                    Assert.Equal(new[] { RelayEnum.RelayDeactivated, RelayEnum.RelayActivated, RelayEnum.RelayDeactivated, RelayEnum.RelayDeactivated }, opened.DoorRelayState.ToArray());
                    Assert.Equal(new[] { DoorLockEnum.Unlocked, DoorLockEnum.Unlocked, DoorLockEnum.Locked, DoorLockEnum.Unlocked }, opened.DoorLockState.ToArray());
                    // Close(2) clears that same relay in the following status.
                    Assert.Equal(RelayEnum.RelayDeactivated, closed.DoorRelayState[1]);
                }
            }
        }

        [Fact]
        public async Task CommandWithoutReplyIsRetriedThenReturnedWithoutResponse()
        {
            // The heartbeat interval here is two seconds, far longer than the 100 ms reply wait
            // used below.
            using (Controller controller = StartController(false, c => c.HeartbeatInterval = TimeSpan.FromSeconds(2)))
            using (AccessControlSocket socket = await Connect(controller))
            {
                // Turned off only after Connect, so the first heartbeat still went through. From
                // here the controller records commands but never replies.
                controller.AnswersCommands = false;

                // The TimeSpan argument shortens the wait for a reply to 100 ms.
                Payload reply = await socket.SendInstructionWithResponse(Instruction.Control.Close(2), TimeSpan.FromMilliseconds(100));

                Assert.Null(reply.Response);
                // Seven attempts in all while the link stays up.
                Assert.Equal(7, controller.ReceivedCommands.Count);
            }
        }

        [Fact]
        public async Task SwipeAndAlarmRecordsRaiseEventsAndAreAcknowledged()
        {
            using (Controller controller = StartController(false))
            using (AccessControlSocket socket = await Connect(controller))
            {
                var swipes = new List<CardSwipeEventResponse>();
                var alarms = new List<AlarmEventResponse>();
                bool thrown = false;
                // This handler throws only for the first swipe. The assertions below need that
                // swipe to stay out of the swipes list, which must end up holding only the second
                // card.
                socket.CardSwipeEvent += (sender, swipe) => { if (!thrown) { thrown = true; throw new InvalidOperationException(); } };
                socket.CardSwipeEvent += (sender, swipe) => swipes.Add(swipe);
                socket.AlarmEvent += (sender, alarm) => alarms.Add(alarm);
                var time = new DateTime(2026, 12, 14, 9, 30, 15);

                // A subscriber that throws doesn't hold up the records after it.
                byte thrownSerial = controller.SendCardSwipe(1, 1, 0x01, time);
                // Waiting for the acknowledgement as well shows the socket still answered the
                // record whose handler threw.
                WaitFor(() => thrown && controller.AcknowledgedSerials.Contains(thrownSerial));

                byte swipeSerial = controller.SendCardSwipe(123456, 3, 0x01, time);
                // Each wait checks both the raised event and the controller's acknowledgement of
                // the same serial.
                WaitFor(() => swipes.Count == 1 && controller.AcknowledgedSerials.Contains(swipeSerial));
                byte alarmSerial = controller.SendAlarm(2, 0x20, time);
                WaitFor(() => alarms.Count == 1 && controller.AcknowledgedSerials.Contains(alarmSerial));

                // A door socket parses the swipe into the door subtype. Its ControllerID is the 7
                // given to the socket at construction.
                var doorSwipe = Assert.IsType<DoorCardSwipeEventResponse>(swipes[0]);
                Assert.Equal(123456, doorSwipe.CardNumber);
                Assert.Equal(3, doorSwipe.DoorNumber);
                Assert.Equal(time, doorSwipe.Time);
                Assert.Equal(7, doorSwipe.ControllerID);
                Assert.Equal(2, alarms[0].DoorNumber);
                Assert.Equal(0x20, alarms[0].EventID);
                Assert.Equal(time, alarms[0].Time);
            }
        }

        [Fact]
        public async Task ElevatorSwipeCarriesTheFloor()
        {
            using (Controller controller = StartController(true))
            using (AccessControlSocket socket = await Connect(controller))
            {
                var swipes = new List<CardSwipeEventResponse>();
                socket.CardSwipeEvent += (sender, swipe) => swipes.Add(swipe);

                // On an elevator socket the second SendCardSwipe argument is read back as
                // FloorNumber rather than as a door.
                byte serial = controller.SendCardSwipe(654321, 12, 0x01, new DateTime(2026, 1, 2, 3, 4, 5));
                WaitFor(() => swipes.Count == 1 && controller.AcknowledgedSerials.Contains(serial));

                var floorSwipe = Assert.IsType<ElevatorCardSwipeEventResponse>(swipes[0]);
                Assert.Equal(654321, floorSwipe.CardNumber);
                Assert.Equal(12, floorSwipe.FloorNumber);
            }
        }

        /// <summary>
        /// Numbers the cards from 5001 and repeats each card's index through every authority byte;
        /// card 3, for example, gets 3,3,3,3 with four bytes. A card that arrives with another
        /// card's authority is therefore caught.
        /// </summary>
        private static List<CardDetails> Cards(int count, int authorityBytes)
        {
            return Enumerable.Range(1, count).Select(i => new CardDetails
            {
                CardNumber = 5000 + i,
                Name = "Card" + i,
                Pin = "1234",
                AuthDoor = Enumerable.Repeat((byte)i, authorityBytes).ToArray(),
                ValidUntil = new DateTime(2030, 6, 1)
            }).ToList();
        }

        [Fact]
        public async Task BatchDoorCardsReachTheController()
        {
            // With a batch size of 10, 25 cards go up as 10, 10 and 5. Each BatchCardUploadStatus
            // reports that batch's own count, not a running total of 10, 20, 25.
            using (Controller controller = StartController(false, c => c.BatchSize = 10))
            using (AccessControlSocket socket = await Connect(controller))
            {
                var statuses = new List<int>();
                socket.BatchCardUploadStatus += (sender, status) => statuses.Add(status.Uploaded);
                List<CardDetails> cards = Cards(25, 4);

                // A fresh token source that is never cancelled lets the upload run to completion.
                bool done = await socket.SendBatchDoorCards(cards, new CancellationTokenSource());

                Assert.True(done);
                Assert.Equal(new[] { 10, 10, 5 }, statuses);
                // Order is compared as well, so the cards must reach the controller in list order.
                Assert.Equal(cards.Select(c => c.CardNumber), controller.Cards.Select(c => c.CardNumber));
                Assert.Equal(cards.Select(c => c.Name), controller.Cards.Select(c => c.Name));
                Assert.Equal(cards.Select(c => c.AuthDoor), controller.Cards.Select(c => c.Authority));
            }
        }

        [Fact]
        public async Task BatchElevatorCardsReachTheController()
        {
            using (Controller controller = StartController(true, c => c.BatchSize = 8))
            using (AccessControlSocket socket = await Connect(controller))
            {
                // Elevator cards carry eight authority bytes here, against four in the door
                // upload.
                List<CardDetails> cards = Cards(20, 8);

                // With a batch size of 8, twenty cards need at least three batches, the last one
                // partial.
                bool done = await socket.SendBatchElevatorCards(cards, new CancellationTokenSource());

                Assert.True(done);
                Assert.Equal(cards.Select(c => c.CardNumber), controller.Cards.Select(c => c.CardNumber));
                Assert.Equal(cards.Select(c => c.AuthDoor), controller.Cards.Select(c => c.Authority));
            }
        }

        [Fact]
        public async Task ControllerThatComesUpLaterGetsConnected()
        {
            // The controller is built on a free port but not started, so the first connect attempt
            // finds nothing listening.
            var controller = new Controller(false, FreePort());
            using (var socket = new AccessControlSocket("127.0.0.1", controller.Port, ControllerTypeEnum.Door, true, 7))
            {
                // Connect returns after the failed attempt instead of throwing, which is why the
                // status can be checked next.
                await socket.Connect();
                // A failed attempt leaves the socket free to connect again.
                Assert.Equal(ConnectionStateEnum.Disconnected, socket.ConnectionStatus);

                // The using block stops the controller even if the wait below fails.
                using (controller)
                {
                    controller.Start();
                    // No further Connect call is made: the socket must reach the started
                    // controller by itself, within the longer 60-second deadline.
                    WaitFor(() => socket.ConnectionStatus == ConnectionStateEnum.Connected, 60);
                }
            }
        }

        [Fact]
        public async Task LinkDroppedInsideAFrameGetsTheNextLinksFirstStatus()
        {
            // A plain TcpListener plays the first link so the test can write raw bytes, including
            // a cut-off frame.
            int port = FreePort();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            using (var socket = new AccessControlSocket("127.0.0.1", port, ControllerTypeEnum.Door, true, 7))
            {
                var heartbeats = new List<HeartbeatResponse>();
                socket.Heartbeat += (sender, heartbeat) => heartbeats.Add(heartbeat);
                // Connect is started before the accept, because AcceptTcpClient blocks until the
                // socket dials in.
                Task connecting = socket.Connect();
                using (TcpClient first = listener.AcceptTcpClient())
                {
                    await connecting;
                    // The link drops after the first bytes of a status frame.
                    first.GetStream().Write(new byte[] { 0x02, 0x11, 0x56, 0x00, 0x00 }, 0, 5);
                    // The pause gives the socket time to read the partial frame before the client
                    // is disposed and the link closes.
                    Thread.Sleep(500);
                }
                // Stopping the listener frees the port so the controller can bind the same number.
                listener.Stop();

                // Only the status sent on accept comes from the next link.
                using (var controller = new Controller(false, port) { HeartbeatInterval = TimeSpan.FromMinutes(5) })
                {
                    // The five-minute interval leaves only one frame to arrive within the wait.
                    // Seeing a heartbeat proves that the bytes left over from the dropped link did
                    // not spoil parsing on the new one.
                    controller.Start();
                    WaitFor(() => heartbeats.Count > 0, 60);
                }
            }
        }
    }
}
