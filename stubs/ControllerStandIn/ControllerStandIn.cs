// STAND-IN: a plain stand-in for one Soltedex door controller or elevator controller, a device these
// machines lack. It is written from what IxviLio's AccessControlSocket and Instruction send and parse,
// and is no model of real firmware. It listens on 127.0.0.1, sends the 0x56 status frame on accept and
// every few seconds, answers each command frame with one ACK (0x06) frame, answers batch card uploads
// (0x88, 0x89) as the socket waits for them and keeps the cards received, and sends card swipe (0x53)
// and alarm (0x54) records on request. It acts on the commands the pages send in the plainest way, with
// no firmware timing: Open, HoldOpen and Close set and clear a door's relay bit (Open on an elevator a
// floor's), Lock and Unlock its lock bit, in the status frames it then sends; DeleteAllCards empties
// its card list and AddElevatorCard adds to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ControllerStandIn
{
    /// <summary>A card record received in a batch upload.</summary>
    public class ReceivedCard
    {
        public int CardNumber { get; set; }
        public string Name { get; set; }
        public byte[] Authority { get; set; }
    }

    public class Controller : IDisposable
    {
        private readonly TcpListener listener;
        private readonly object sendLock = new object();
        private TcpClient client;
        private Timer heartbeat;
        private byte serial;

        public bool IsElevator { get; }
        public int Port { get; }
        public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>When false the controller takes commands and sends no reply.</summary>
        public bool AnswersCommands { get; set; } = true;

        // Door controller status: type 0x04 (four doors), firmware 0x5A (batch size from the frame),
        // card validity, name and 4-byte PIN (feature bits 0x01, 0x08, 0x10).
        public byte ControllerType { get; set; } = 0x04;
        public byte Firmware { get; set; } = 0x5A;
        public byte Features { get; set; } = 0x19;
        public byte BatchSize { get; set; } = 10;
        public byte LockAndContactBits { get; set; }
        public byte DoorRelays { get; set; }
        public byte DoorContact { get; set; }
        public string Serial { get; set; } = "SD0001";
        // Elevator controller status: 64 floor relay bits, floor 1 the low bit of the first byte.
        public byte[] FloorRelays { get; set; } = new byte[8];

        public List<byte[]> ReceivedCommands { get; } = new List<byte[]>();
        public List<ReceivedCard> Cards { get; } = new List<ReceivedCard>();
        public List<byte> AcknowledgedSerials { get; } = new List<byte>();

        public Controller(bool isElevator, int port)
        {
            IsElevator = isElevator;
            Port = port;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            heartbeat = new Timer(_ => SendStatus(), null, HeartbeatInterval, HeartbeatInterval);
        }

        public void Dispose()
        {
            heartbeat?.Dispose();
            listener.Stop();
            client?.Close();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient accepted = listener.AcceptTcpClient();
                    lock (sendLock)
                    {
                        client?.Close();
                        client = accepted;
                    }
                    new Thread(() => ReadLoop(accepted)) { IsBackground = true }.Start();
                    SendStatus();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void ReadLoop(TcpClient connection)
        {
            var buffer = new List<byte>();
            var chunk = new byte[4096];
            try
            {
                NetworkStream stream = connection.GetStream();
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.AddRange(chunk.Take(read));
                    while (true)
                    {
                        int start = buffer.IndexOf(0x02);
                        if (start < 0) { buffer.Clear(); break; }
                        buffer.RemoveRange(0, start);
                        if (buffer.Count < 7) break;
                        int length = buffer[5] | (buffer[6] << 8);
                        if (buffer.Count < 7 + length + 2) break;
                        byte[] frame = buffer.Take(7 + length + 2).ToArray();
                        buffer.RemoveRange(0, frame.Length);
                        if (Checksum(frame, frame.Length - 2) == frame[frame.Length - 2] && frame[frame.Length - 1] == 0x03)
                        {
                            Handle(frame);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed.
            }
            connection.Close();
        }

        private void Handle(byte[] frame)
        {
            byte command = frame[2];
            byte[] data = frame.Skip(7).Take(frame.Length - 9).ToArray();
            switch (command)
            {
                case 0x56:
                    return;
                case 0x52:
                case 0x53:
                case 0x54:
                    lock (AcknowledgedSerials) AcknowledgedSerials.Add(data[0]);
                    return;
            }
            lock (ReceivedCommands) ReceivedCommands.Add(frame);
            if (!AnswersCommands) return;
            Act(command, frame[4], data);
            if (command == 0x88 || command == 0x89)
            {
                int count = data[2];
                lock (Cards) Cards.AddRange(command == 0x88 ? DoorRecords(data, count) : ElevatorRecords(data, count));
                // The socket takes a 3-byte reply whose second byte is the chunk's instruction number.
                Send(command, frame[3], frame[4], new byte[] { 0x06, data[0], (byte)count });
                return;
            }
            Send(command, frame[3], frame[4], new byte[] { 0x06 });
        }

        // The door (or floor) byte addresses bit door - 1: a door's relay in DoorRelays and its lock in the
        // high nibble of LockAndContactBits, a floor's relay in FloorRelays.
        private void Act(byte command, byte door, byte[] data)
        {
            int bit = door == 0 ? 0 : 1 << ((door - 1) % 8);
            switch (command)
            {
                case 0x2C when IsElevator:
                    FloorRelays[(door - 1) / 8] |= (byte)bit;
                    break;
                case 0x2C:
                case 0x2D:
                    DoorRelays |= (byte)bit;
                    break;
                case 0x2E:
                    DoorRelays &= (byte)~bit;
                    break;
                case 0x2F:
                    LockAndContactBits = data[0] == 0x01 ? (byte)(LockAndContactBits | bit << 4) : (byte)(LockAndContactBits & ~(bit << 4));
                    break;
                case 0x17:
                    lock (Cards) Cards.Clear();
                    break;
                case 0x62:
                    // Card id (3), number (4), PIN (4), authority, eight zero bytes, enabled, time zones (2), validity (5).
                    lock (Cards) Cards.Add(new ReceivedCard { CardNumber = BitConverter.ToInt32(data, 3), Authority = data.Skip(11).Take(data.Length - 27).ToArray() });
                    break;
            }
        }

        // Door batch: instruction number (2), count, first card id (2), then per card: number (4),
        // PIN (2, or 4 with the 4-byte PIN feature), four authority bytes, validity (5) and name (8)
        // where those features are on.
        private IEnumerable<ReceivedCard> DoorRecords(byte[] data, int count)
        {
            int pin = (Features & 0x10) != 0 ? 4 : 2;
            int validity = (Features & 0x01) != 0 ? 5 : 0;
            int name = (Features & 0x08) != 0 ? 8 : 0;
            int size = 4 + pin + 4 + validity + name;
            for (int i = 0, at = 5; i < count; i++, at += size)
            {
                yield return new ReceivedCard
                {
                    CardNumber = BitConverter.ToInt32(data, at),
                    Authority = data.Skip(at + 4 + pin).Take(4).ToArray(),
                    Name = name == 0 ? null : Text(data, at + 4 + pin + 4 + validity)
                };
            }
        }

        // Elevator batch: instruction number (2), count, last flag, first card id (3), then 50 bytes per
        // card: number (4), PIN (4), 21 filler bytes, 0xFF 0x00, eight authority bytes, name (8), validity (5).
        private IEnumerable<ReceivedCard> ElevatorRecords(byte[] data, int count)
        {
            for (int i = 0, at = 7; i < count; i++, at += 50)
            {
                yield return new ReceivedCard
                {
                    CardNumber = BitConverter.ToInt32(data, at),
                    Authority = data.Skip(at + 29).Take(8).ToArray(),
                    Name = Text(data, at + 37)
                };
            }
        }

        private static string Text(byte[] data, int at)
        {
            return Encoding.Default.GetString(data, at, 8).TrimEnd('\0');
        }

        /// <summary>Sends the 0x56 status frame in the layout the socket parses.</summary>
        public void SendStatus()
        {
            DateTime now = DateTime.Now;
            byte[] time = { (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second };
            byte[] data;
            if (IsElevator)
            {
                data = new byte[35];
                Array.Copy(FloorRelays, 0, data, 9, 8);
                data[17] = 0x06;
                data[18] = BatchSize;
                data[25] = 1;
                Encoding.ASCII.GetBytes(Serial.PadRight(6).Substring(0, 6)).CopyTo(data, 29);
            }
            else
            {
                data = new byte[28];
                data[7] = LockAndContactBits;
                data[8] = BatchSize;
                data[10] = Features;
                data[11] = ControllerType;
                data[12] = DoorRelays;
                data[18] = Firmware;
                data[19] = 0x5B;
                data[20] = 0xA0;
                Encoding.ASCII.GetBytes(Serial.PadRight(6).Substring(0, 6)).CopyTo(data, 21);
                data[27] = DoorContact;
            }
            time.CopyTo(data, 1);
            Send(0x56, 0, 0, data);
        }

        /// <summary>Sends a card swipe record (0x53): door controllers carry the door, elevators the floor.</summary>
        public byte SendCardSwipe(int cardNumber, byte doorOrFloor, byte eventId, DateTime time)
        {
            byte record = ++serial;
            byte[] number = BitConverter.GetBytes(cardNumber);
            var data = new List<byte>();
            // Door controllers send the card number low byte first, elevator controllers high byte first.
            data.AddRange(IsElevator ? number.Reverse() : number);
            data.AddRange(RecordTime(time));
            data.Add(eventId);
            data.Add(doorOrFloor);
            if (IsElevator)
            {
                data.AddRange(new byte[] { 0x00, 0x01, 0x00 });
            }
            data.Add(0);
            data.Add(record);
            Send(0x53, 0, doorOrFloor, data.ToArray());
            return record;
        }

        /// <summary>Sends an alarm record (0x54).</summary>
        public byte SendAlarm(byte door, byte eventId, DateTime time)
        {
            byte record = ++serial;
            var data = new List<byte>(RecordTime(time)) { eventId, door, 0, record };
            Send(0x54, 0, door, data.ToArray());
            return record;
        }

        // Records carry second, minute, hour, day, month, year - 2000.
        private static byte[] RecordTime(DateTime time)
        {
            return new[] { (byte)time.Second, (byte)time.Minute, (byte)time.Hour, (byte)time.Day, (byte)time.Month, (byte)(time.Year - 2000) };
        }

        // 02 | random | command | address | door | 00 | length | data | XOR | 03: the socket reads a
        // controller frame's length from the second length byte.
        private void Send(byte command, byte address, byte door, byte[] data)
        {
            var frame = new List<byte> { 0x02, (byte)new Random().Next(0, 255), command, address, door, 0x00, (byte)data.Length };
            frame.AddRange(data);
            frame.Add(Checksum(frame.ToArray(), frame.Count));
            frame.Add(0x03);
            lock (sendLock)
            {
                try
                {
                    client?.GetStream().Write(frame.ToArray(), 0, frame.Count);
                }
                catch (Exception)
                {
                    // No controller link: the record is lost, as on the device.
                }
            }
        }

        private static byte Checksum(byte[] bytes, int count)
        {
            byte check = 0;
            for (int i = 0; i < count; i++)
            {
                check ^= bytes[i];
            }
            return check;
        }
    }

    public static class Program
    {
        /// <summary>ControllerStandIn.exe door|elevator PORT; then type "swipe CARD DOOR EVENT", "alarm DOOR EVENT" or "quit".</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[1], out int port))
            {
                Console.WriteLine("Usage: ControllerStandIn.exe door|elevator PORT");
                return;
            }
            using (var controller = new Controller(args[0] == "elevator", port))
            {
                controller.Start();
                Console.WriteLine($"{args[0]} controller stand-in listening on 127.0.0.1:{port}");
                string line;
                while ((line = Console.ReadLine()) != null && line != "quit")
                {
                    string[] words = line.Split(' ');
                    if (words[0] == "swipe" && words.Length == 4)
                        controller.SendCardSwipe(int.Parse(words[1]), byte.Parse(words[2]), byte.Parse(words[3]), DateTime.Now);
                    else if (words[0] == "alarm" && words.Length == 3)
                        controller.SendAlarm(byte.Parse(words[1]), byte.Parse(words[2]), DateTime.Now);
                    else if (words[0] == "cards")
                        controller.Cards.ForEach(card => Console.WriteLine($"{card.CardNumber} {card.Name}"));
                }
            }
        }
    }
}
