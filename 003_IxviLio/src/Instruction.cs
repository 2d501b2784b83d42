/*
 * Builds the byte frames sent to an access controller, and each public method returns a Payload
 * that holds a complete frame and a short label. Every builder except the two batch card builders
 * first fills a list with its data bytes. It then inserts the seven-byte header from
 * BuildHeaderBytes at the front, so the data length is known before the header is written.
 * BuildTailBytes then appends an XOR checksum over header and data, followed by the end byte 0x03.
 * The batch card builders write the header by hand with two length placeholders, fill those in
 * after the card records are added, and compute the checksum with CalculateChecksum's default
 * offset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using static IxviLio.Instruction.Helpers;

namespace IxviLio
{
    /// <summary>
    /// Contains all internal methods relating to data manipulation and command tagging.
    /// </summary>
    public static class Instruction
    {
        /// <summary>
        /// Low-level encoders shared by all builders: frame header and tail, the XOR checksum,
        /// string and bool packing, and 16-bit splitting. Every multi-byte value they produce is
        /// little-endian, low byte first.
        /// </summary>
        public static class Helpers
        {
            /// <summary>
            /// Returns exactly maxlen bytes: the string encoded with Encoding.Default, cut off
            /// after maxlen bytes or followed by zero bytes when shorter. Example: a three-byte
            /// encoding with maxlen 8 gives those three bytes then five zeros, while a twelve-byte
            /// encoding keeps only its first eight, which can split a multi-byte character. Null or
            /// empty input gives maxlen zeros.
            /// </summary>
            internal static byte[] GetBytesFromString(string str, int maxlen)
            {
                // If the writer element produces a null string entry then convert it to an empty string to create an empty string.
                if (string.IsNullOrEmpty(str))
                {
                    str = "";
                }

                byte[] data = Encoding.Default.GetBytes(str);
                byte[] bytes = new byte[maxlen];
                try
                {
                    int counter;
                    int length = data.Length;

                    // If the number of bytes is greater then maxlen then reset the length to the maxlen.
                    if (length > maxlen)
                    {
                        length = maxlen;
                    }
                    // Copies byte by byte up to the capped length; slots past it keep the zeros
                    // the array started with.
                    for (counter = 0; counter < length; counter++)
                    {
                        bytes[counter] = data[counter];
                    }
                }
                catch
                {
                }

                // Return the bytes.
                return bytes;
            }
            /// <summary>
            /// Returns the seven-byte header: 0x02, a random byte, the instruction code, address,
            /// door, then the data length low and high. The signature lists door before address,
            /// but the frame puts address at index 3 and door at index 4. The length counts data
            /// bytes only, not header or tail, and a value above 65535 loses its upper bits.
            /// Callers pass the data count before inserting the header at index 0.
            /// </summary>
            internal static List<byte> BuildHeaderBytes(InstructionLookup instruction, int dataLength, byte door = 0, byte address = 0)
            {
                return new List<byte>
                {
                    0x02, RandomByte(), (byte)instruction, address, door, (byte)(dataLength), (byte)(dataLength >> 8)
                };
            }
            /// <summary>
            /// Returns the two-byte tail: the XOR of every byte passed in (offset 0 skips none),
            /// then 0x03. Callers pass header plus data, so the checksum includes the 0x02 start
            /// byte. Example: Open on door 1 has header 02 R 2C 00 01 00 00 and no data, giving a
            /// checksum of 0x02 ^ R ^ 0x2C ^ 0x01.
            /// </summary>
            internal static List<byte> BuildTailBytes(byte[] data)
            {
                return new List<byte> { CalculateChecksum(data, 0), 0x03 };
            }
            /// <summary>
            /// Renders each byte as two uppercase hex digits with no separator, so {0x02, 0xAF}
            /// becomes "02AF"; an empty array gives an empty string.
            /// </summary>
            public static string ByteArrayToString(byte[] ba)
            {
                StringBuilder hex = new StringBuilder(ba.Length * 2);
                foreach (byte b in ba) hex.AppendFormat("{0:X2}", b);
                return hex.ToString();
            }
            /// <summary>
            /// XORs msg[0] up to but not including index msg.Length + offset. With the default -2
            /// it skips the last two bytes, which lets the batch builders checksum a frame that
            /// already ends in a placeholder and 0x03. BuildTailBytes passes 0 because its input
            /// has no tail yet, so both ways cover the same header and data bytes. Example: {0x02,
            /// 0x10, 0x05, 0x00, 0x03} with offset -2 gives 0x02 ^ 0x10 ^ 0x05 = 0x17.
            /// </summary>
            public static byte CalculateChecksum(byte[] msg, int offset = -2)
            {

                byte check = 0;
                for (int i = 0; i < msg.Length + offset; i++)
                {
                    check ^= msg[i];
                }
                return check;
            }
            /// <summary>
            /// Fills the frame's second byte. Random.Next excludes its upper bound, so the value
            /// runs from 0 to 254.
            /// </summary>
            internal static byte RandomByte()
            {
                return Convert.ToByte(new Random().Next(0, 255));
            }
            /// <summary>
            /// Converts a boolean array into an array of combined bits as bytes.
            /// </summary>
            /// <param name="bools">Boolean Array.</param>
            /// <returns>Byte Array.</returns>
            public static byte[] PackBoolsInByteArray(bool[] bools)
            {
                // numBytes is the bool count divided by eight, rounded up. Ten bools give 1 from
                // the shift plus 1 for the remainder, so 2 bytes. An empty array gives an empty
                // result, and a null array throws when Length is read.
                int numBools = bools.Length;
                int numBytes = numBools >> 3;
                if ((numBools & 7) != 0)
                    numBytes++;

                byte[] bytes = new byte[numBytes];
                for (int i = 0; i < bools.Length; i++)
                {
                    if (bools[i])
                    {
                        // Bool i lands in byte i/8 at bit i%8, least significant bit first.
                        // Example: {true, false, true} gives 0x05, and bool 9 alone sets 0x02 in
                        // the second byte.
                        bytes[i >> 3] |= (byte)(1 << (i & 7));
                    }
                }

                return bytes;
            }
            /// <summary>
            /// Returns the low byte, then the next byte of value; higher bits are dropped. Example:
            /// 300 (0x012C) gives 0x2C, 0x01, and short -1 gives 0xFF, 0xFF.
            /// </summary>
            internal static byte[] SplitByteLowHigh(int value)
            {
                return new byte[]
                {
                    (byte)value, (byte)(value >> 8),
                };
            }
        }

        /// <summary>
        /// Builders for commands that carry no data. Each frame is just the seven-byte header and
        /// the two-byte tail, nine bytes in all, with a length field of zero.
        /// </summary>
        public static class Maintenance
        {
            public static Payload Reset()
            {
                // The list is still empty, so the bytes.Count passed below is 0 and both length
                // bytes in the header are zero.
                List<byte> bytes = new List<byte>();

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.ResetController, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "ResetController");
            }
            public static Payload Restart()
            {
                List<byte> bytes = new List<byte>();

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.RestartController, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "RestartController");
            }
        }
        /// <summary>
        /// Builders for controller-wide configuration: clock, door and elevator controller
        /// parameters, per-door parameters, and network settings.
        /// </summary>
        public static class Settings
        {
            public static Payload SyncTime()
            {
                // DateTime.Now is read once for all fields. The day of week is sent as 1 for
                // Sunday through 7 for Saturday, and the year as an offset from 2000, so 2025
                // becomes 25.
                DateTime now = DateTime.Now;
                List<byte> bytes = new List<byte>
                {
                    (byte)now.Second,
                    (byte)now.Minute,
                    (byte)now.Hour,
                    (byte)((int)now.DayOfWeek + 1),
                    (byte)now.Day,
                    (byte)now.Month,
                    (byte)(now.Year - 2000)
                };

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.TimeSync, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "SyncTime");
            }

            /// <summary>
            /// The data is seven bytes: the interlocking byte, fireTime and alarmTime each low byte
            /// first, then two password bytes. The frame uses the shared SetParameter code with
            /// address and door zero.
            /// </summary>
            public static Payload SetDoorControllerParameter(short fireTime, short alarmTime, byte interlocking, int password)
            {
                List<byte> bytes = new List<byte>();

                bytes.Add(interlocking);
                bytes.AddRange(SplitByteLowHigh(fireTime));
                bytes.AddRange(SplitByteLowHigh(alarmTime));

                // A non-negative password is sent as its first four decimal digits (zero-padded)
                // read as hex pairs. Example: 1234 gives 0x12, 0x34 and 0123 gives 0x01, 0x23.
                // Digits past the fourth are dropped. A negative value sends 0xFF 0xFF.
                if (password >= 0)
                {
                    bytes.Add(Convert.ToByte(int.Parse(password.ToString("D4").Substring(0, 2), System.Globalization.NumberStyles.HexNumber)));
                    bytes.Add(Convert.ToByte(int.Parse(password.ToString("D4").Substring(2, 2), System.Globalization.NumberStyles.HexNumber)));
                }
                else { bytes.Add(0xFF); bytes.Add(0xFF); }

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.SetParameter, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "SetDoorParameter");
            }
            /// <summary>
            /// Data order: an alarm-flag byte, firstFloorDelay and openTime low byte first, two
            /// duress password bytes, group, the direct flag, then outputDirection packed eight to
            /// a byte. It shares the SetParameter code with SetDoorControllerParameter, but its
            /// data is laid out differently and is longer. Example: sixteen output flags give 11
            /// data bytes, against that builder's 7.
            /// </summary>
            public static Payload SetElevatorControllerParameter(
                bool alarmEvent_InvalidCard,
                bool alarmEvent_InvalidTime,
                short firstFloorDelay,
                short openTime,
                int duressPassword,
                byte group,
                bool direct,
                bool[] outputDirection)
            {
                List<byte> bytes = new List<byte>();

                // Invalid card sets bit 2 (0x04) and invalid time sets bit 3 (0x08). Both set
                // gives 0x0C, and neither gives 0x00.
                bytes.Add(Convert.ToByte(((alarmEvent_InvalidCard) ? 0x04 : 0x00) + ((alarmEvent_InvalidTime) ? 0x08 : 0x00)));
                // Written out by hand, but this is the same low-then-high split that
                // SplitByteLowHigh produces for a short.
                bytes.AddRange(new byte[] { (byte)firstFloorDelay, (byte)(firstFloorDelay >> 8) });
                bytes.AddRange(new byte[] { (byte)openTime, (byte)(openTime >> 8) });

                // Same encoding as the door password: 5678 gives 0x56, 0x78, 0123 gives 0x01,
                // 0x23, and a negative value sends 0xFF 0xFF.
                if (duressPassword >= 0) 
                {
                    bytes.Add(Convert.ToByte(int.Parse(duressPassword.ToString("D4").Substring(0, 2), System.Globalization.NumberStyles.HexNumber)));
                    bytes.Add(Convert.ToByte(int.Parse(duressPassword.ToString("D4").Substring(2, 2), System.Globalization.NumberStyles.HexNumber)));
                }
                else { bytes.Add(0xFF); bytes.Add(0xFF); }

                bytes.Add(group);
                // Convert.ToByte on a bool gives 1 for true and 0 for false.
                bytes.Add(Convert.ToByte(direct));

                // The packed byte count follows the array length, eight outputs per byte rounded
                // up, so the frame's data length varies with outputDirection. A null array throws
                // here.
                byte[] output = PackBoolsInByteArray(outputDirection);
                bytes.AddRange(output);

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.SetParameter, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "SetElevatorParameter");
            }

            /// <summary>
            /// Sets the controller parameters for the relevant door, or to the connected hardware.
            /// </summary>
            /// <param name="doorNo">Door number.</param>
            /// <param name="opentime">Door open time in seconds (0 for unlimited).</param>
            /// <param name="outtime">Alarm after open too long time (0 or disable).</param>
            /// <param name="alarmOpenTooLong">Alarm when door has been open too long.</param>
            /// <param name="twoWayDetection">When 2 way detection, use reader without 2 way indicator.</param>
            /// <param name="outputDoorAlarm">Output action on door alarm.</param>
            /// <param name="outputDoorOpenTooLong">Output action on door open too long.</param>
            /// <param name="outputInvalidCard">Output actions on invalid card.</param>
            /// <param name="outputInvalidTime">Output action on invalid time zone.</param>
            /// <param name="alarmTime">Alarm time in seconds.</param>
            /// <returns>Payload setting the parameters.</returns>
            public static Payload SetDoorParameter(
                byte doorNo,
                short opentime,
                byte outtime,
                bool alarmOpenTooLong,
                bool twoWayDetection,
                bool outputDoorAlarm,
                bool outputDoorOpenTooLong,
                bool outputInvalidCard,
                bool outputInvalidTime,
                short alarmTime)
            {
                // The data is eight bytes, and doorNo reaches the controller through the header's
                // door byte.
                List<byte> bytes = new List<byte>();

                // opentime is split across the frame: its low byte goes first and its high byte
                // fifth, after outtime and the two detection flags. Example: opentime 300 puts
                // 0x2C here and 0x01 after the alarmOpenTooLong byte.
                bytes.Add(SplitByteLowHigh(opentime)[0]);
                bytes.Add(outtime);
                bytes.Add(Convert.ToByte(twoWayDetection));
                bytes.Add(Convert.ToByte(alarmOpenTooLong));
                bytes.Add(SplitByteLowHigh(opentime)[1]);
                // The output actions are bits 0 to 3: door alarm 0x01, open too long 0x02, invalid
                // card 0x04, invalid time 0x08. Example: door alarm plus invalid card gives 0x05.
                bytes.Add(Convert.ToByte(
                    ((outputDoorAlarm) ? 0x01 : 0x00) +
                    ((outputDoorOpenTooLong) ? 0x02 : 0x00) +
                    ((outputInvalidCard) ? 0x04 : 0x00) +
                    ((outputInvalidTime) ? 0x08 : 0x00)
                ));
                bytes.AddRange(SplitByteLowHigh(alarmTime));

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.DoorParameter, bytes.Count, doorNo));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), $"DoorParameter[{doorNo}]");
            }


            /// <summary>
            /// Sends the command to the controller to set the IP address, port and mask.
            /// </summary>
            /// <param name="ip">The IP Address to set to controller to.</param>
            /// <param name="port">UDP Port to send and receive commands over.</param>
            /// <param name="mask">Subnet mask for the controller IPv4 configuration.</param>
            /// <param name="serverIp">Server IP address for the controller.</param>
            /// <returns>Payload setting the network configurations.</returns>
            public static Payload SetNetwork(IPAddress ip, short port, IPAddress mask, IPAddress serverIp)
            {
                // Data: a zero byte, the IP address bytes, the port low byte first, the mask
                // bytes, then the server address bytes. For IPv4 addresses that is 1 + 4 + 2 + 4 +
                // 4 = 15 bytes. GetAddressBytes returns 16 bytes for an IPv6 address, which
                // changes both the length and the positions of the later fields.
                List<byte> bytes = new List<byte>();

                bytes.Add(0x00);
                bytes.AddRange(ip.GetAddressBytes());
                // Example: port 8000 (0x1F40) is sent as 0x40, 0x1F.
                bytes.AddRange(SplitByteLowHigh(port));
                bytes.AddRange(mask.GetAddressBytes());
                bytes.AddRange(serverIp.GetAddressBytes());

                // Header 
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.NetworkConfig, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "SetNetwork");
            }
        }
        /// <summary>
        /// Door actions, each addressed to doorNo through the header's door byte. Open, HoldOpen
        /// and Close send no data. Lock and Unlock share the LockDoor code and differ only in their
        /// one data byte.
        /// </summary>
        public static class Control
        {
            public static Payload Open(byte doorNo)
            {
                List<byte> bytes = new List<byte>();

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.OpenDoor, bytes.Count, doorNo));

                // Checksum Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), $"Open[{doorNo}]");
            }
            public static Payload HoldOpen(byte doorNo)
            {
                List<byte> bytes = new List<byte>();

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.OpenDoorHold, bytes.Count, doorNo));

                // Checksum Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), $"HoldOpen[{doorNo}]");
            }
            public static Payload Close(byte doorNo)
            {
                List<byte> bytes = new List<byte>();

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.CloseDoor, bytes.Count, doorNo));

                // Checksum Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), $"Close[{doorNo}]");
            }
            public static Payload Lock(byte doorNo)
            {
                // A data byte of 0x01 means lock; Unlock sends 0x00 with the same instruction
                // code.
                List<byte> bytes = new List<byte> { 0x01 };

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.LockDoor, bytes.Count, doorNo));

                // Checksum Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), $"Lock[{doorNo}]");
            }
            public static Payload Unlock(byte doorNo)
            {
                List<byte> bytes = new List<byte> { 0x00 };

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.LockDoor, bytes.Count, doorNo));

                // Checksum Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), $"UnlockDoor[{doorNo}]");
            }
        }
        /// <summary>
        /// Builders for access time schedules and holiday periods. Times are sent as hour and
        /// minute bytes, and dates as year minus 2000, month and day.
        /// </summary>
        public static class ScheduleControl
        {
            /// <summary>
            /// Sends thirteen data bytes: slot, start hour and minute, end hour and minute, the day
            /// mask, verification mode, end date, group and a trailing zero. No door byte is set in
            /// the header.
            /// </summary>
            public static Payload AddElevatorAccessSchedule(byte pos, TimeSpan startTime, TimeSpan endTime, bool monday, bool tuesday, bool wednesday, bool thursday, bool friday, bool saturday, bool sunday, bool holiday, VerificationMode verification, DateTime endDate, byte group)
            {
                DateTime today = DateTime.Now;
                // startTime and endTime are rebuilt as DateTimes on today's date only so Hour and
                // Minute can be read back. Seconds and days are dropped, so a span of one day and
                // two hours is sent as hour 2. A negative span throws from the DateTime
                // constructor because its Hours value is negative.
                DateTime startTimeFull = new DateTime(today.Year, today.Month, today.Day, startTime.Hours, startTime.Minutes, 0);
                DateTime endTimeFull = new DateTime(today.Year, today.Month, today.Day, endTime.Hours, endTime.Minutes, 0);

                List<byte> bytes = new List<byte>();

                // pos is 1-based and sent 0-based, so pos 1 becomes 0. A pos of 0 wraps to 255
                // through the byte cast.
                bytes.Add((byte)(pos - 1));
                bytes.Add((byte)startTimeFull.Hour);
                bytes.Add((byte)startTimeFull.Minute);
                bytes.Add((byte)endTimeFull.Hour);
                bytes.Add((byte)endTimeFull.Minute);
                // One bit per day, from Sunday at 0x01 through Saturday at 0x40, with holiday at
                // 0x80. Each flag has its own bit, so the additions never carry. Example: Monday
                // to Friday gives 0x02 + 0x04 + 0x08 + 0x10 + 0x20 = 0x3E.
                byte daySchedules = 0x00;
                daySchedules += (byte)(sunday ? 0x01 : 0x00);
                daySchedules += (byte)(monday ? 0x02 : 0x00);
                daySchedules += (byte)(tuesday ? 0x04 : 0x00);
                daySchedules += (byte)(wednesday ? 0x08 : 0x00);
                daySchedules += (byte)(thursday ? 0x10 : 0x00);
                daySchedules += (byte)(friday ? 0x20 : 0x00);
                daySchedules += (byte)(saturday ? 0x40 : 0x00);
                daySchedules += (byte)(holiday ? 0x80 : 0x00);
                bytes.Add(daySchedules);
                bytes.Add((byte)verification);
                // Only the date parts of endDate are sent, so 2030 becomes 30. A year before 2000
                // wraps through the byte cast, so 1999 gives 0xFF.
                bytes.Add((byte)(endDate.Year - 2000));
                bytes.Add((byte)endDate.Month);
                bytes.Add((byte)endDate.Day);

                bytes.Add(group);
                bytes.Add(0x00);

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.AddAccessSchedule, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "AddElevatorAccessSchedule");
            }
            /// <summary>
            /// Same layout as AddElevatorAccessSchedule up to the end date, but without the group
            /// and trailing zero, so the data is eleven bytes. doorNo goes in the header's door
            /// byte, and antiPassBack is folded into the verification byte.
            /// </summary>
            public static Payload AddAccessScheduleByDoor(byte doorNo, byte pos, TimeSpan startTime, TimeSpan endTime, bool monday, bool tuesday, bool wednesday, bool thursday, bool friday, bool saturday, bool sunday, bool holiday, VerificationMode verification, bool antiPassBack, DateTime endDate)
            {
                DateTime today = DateTime.Now;
                DateTime startTimeFull = new DateTime(today.Year, today.Month, today.Day, startTime.Hours, startTime.Minutes, 0);
                DateTime endTimeFull = new DateTime(today.Year, today.Month, today.Day, endTime.Hours, endTime.Minutes, 0);

                List<byte> bytes = new List<byte>();

                bytes.Add((byte)(pos - 1));
                bytes.Add((byte)startTimeFull.Hour);
                bytes.Add((byte)startTimeFull.Minute);
                bytes.Add((byte)endTimeFull.Hour);
                bytes.Add((byte)endTimeFull.Minute);
                byte daySchedules = 0x00;
                daySchedules += (byte)(sunday ? 0x01 : 0x00);
                daySchedules += (byte)(monday ? 0x02 : 0x00);
                daySchedules += (byte)(tuesday ? 0x04 : 0x00);
                daySchedules += (byte)(wednesday ? 0x08 : 0x00);
                daySchedules += (byte)(thursday ? 0x10 : 0x00);
                daySchedules += (byte)(friday ? 0x20 : 0x00);
                daySchedules += (byte)(saturday ? 0x40 : 0x00);
                daySchedules += (byte)(holiday ? 0x80 : 0x00);
                bytes.Add(daySchedules);
                // Anti-passback adds 0x80 to the verification value, so a mode of 0x01 is sent as
                // 0x81. Only the local parameter changes.
                verification += (antiPassBack ? 0x80 : 0x00);
                bytes.Add((byte)verification);
                bytes.Add((byte)(endDate.Year - 2000));
                bytes.Add((byte)endDate.Month);
                bytes.Add((byte)endDate.Day);

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.AddAccessSchedule, bytes.Count, doorNo));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "AddAccessScheduleByDoor");
            }
            public static Payload DeleteAccessScheduleByDoor(byte doorNo)
            {
                // The door number is sent twice: as the only data byte and in the header's door
                // byte.
                List<byte> bytes = new List<byte> { doorNo };

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.DeleteAccessSchedule, bytes.Count, doorNo));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "DeleteAccessScheduleByDoor");
            }

            /// <summary>
            /// The data is seven bytes. index is sent as given, not shifted to 0-based as schedule
            /// slots are, followed by the start and end dates, each as year minus 2000, month and
            /// day. The times of day on both dates are not sent.
            /// </summary>
            public static Payload AddHolidaySchedule(byte index, DateTime startDate, DateTime endDate)
            {
                List<byte> bytes = new List<byte>();

                bytes.Add(index);
                bytes.Add((byte)(startDate.Year - 2000));
                bytes.Add((byte)startDate.Month);
                bytes.Add((byte)startDate.Day);
                bytes.Add((byte)(endDate.Year - 2000));
                bytes.Add((byte)endDate.Month);
                bytes.Add((byte)endDate.Day);

                // Header 
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.AddHoliday, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "AddHolidaySchedule");
            }
            public static Payload DeleteAllHolidaySchedules()
            {
                List<byte> bytes = new List<byte>();

                // Header 
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.DeleteAllHolidays, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "DeleteAllHolidaySchedules");
            }
        }
        /// <summary>
        /// Alarm output commands. Each sends two data bytes, the first being the inverse of
        /// enabled: true sends 0x00 and false sends 0x01, followed by 0x00.
        /// </summary>
        public static class AlarmControl
        {
            public static Payload SetFireAlarm(bool enabled)
            {
                List<byte> bytes = new List<byte>
                {
                    Convert.ToByte(!enabled), 0x00
                };

                // Header 
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.FireAlarmOutput, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), ((enabled) ? "SetFireAlarm" : "ClearFireAlarm"));
            }
            public static Payload SetAlarm(bool enabled)
            {
                List<byte> bytes = new List<byte>
                {
                    Convert.ToByte(!enabled), 0x00
                };

                // Header 
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.AlarmOutput, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), ((enabled) ? "SetAlarm" : "ClearAlarm"));
            }
        }
        /// <summary>
        /// Card management: single and batch card uploads, clearing all cards, and enabling or
        /// disabling one card. Card IDs arrive 1-based and are sent 0-based.
        /// </summary>
        public static class Card
        {
            /// <summary>
            /// Sends the command to add a card to an elevator controller.
            /// </summary>
            /// <param name="cardId">Identifier for card, starting at 1.</param>
            /// <param name="cardNum">Card number.</param>
            /// <param name="pin">PIN Number, padded to 8 characters.</param>
            /// <param name="authority">Authority floors.</param>
            /// <param name="timezone">Timezone floors.</param>
            /// <param name="enabled">Enabled or not, 1 being enabled.</param>
            /// <param name="valid">Valid until (null will mean no limit).</param>
            public static Payload AddElevatorCard(int cardId, int cardNum, bool[] authority, string pin = "", bool[] timezone = null, byte enabled = 0x01, DateTime? valid = null)
            {
                // Construct the payload.
                cardId--;
                List<byte> bytes = new List<byte>();

                // Add the card id and number to the bytes array.
                bytes.AddRange(new byte[] { (byte)(cardId), (byte)(cardId >> 8), (byte)(cardId >> 16) });
                // cardId takes three bytes and cardNum four, both low byte first. Example: card ID
                // 1 is sent as 00 00 00 after the decrement, and card number 0x00A1B2C3 as C3 B2
                // A1 00.
                bytes.AddRange(new byte[] { (byte)(cardNum), (byte)(cardNum >> 8), (byte)(cardNum >> 16), (byte)(cardNum >> 24) });

                // Convert the PIN Number to a 8 character pin and pass to the bytes array.
                // The PIN is padded with 'F' to eight hex characters and sent as four bytes.
                // Example: "12" gives "12FFFFFF", which becomes 0x12 0xFF 0xFF 0xFF. Characters
                // past the eighth are ignored, and a non-hex character makes int.Parse throw.
                string paddedPin = pin ?? "";
                // padding is computed once from the starting length, so a PIN of eight or more
                // characters gets none. A null pin is treated as empty and becomes FFFFFFFF.
                for (int padding = 8 - paddedPin.Length, i = 0; i < padding; i++)
                {
                    paddedPin += "F";
                }

                bytes.Add(Convert.ToByte(int.Parse(paddedPin.Substring(0, 2), System.Globalization.NumberStyles.HexNumber)));
                bytes.Add(Convert.ToByte(int.Parse(paddedPin.Substring(2, 2), System.Globalization.NumberStyles.HexNumber)));
                bytes.Add(Convert.ToByte(int.Parse(paddedPin.Substring(4, 2), System.Globalization.NumberStyles.HexNumber)));
                bytes.Add(Convert.ToByte(int.Parse(paddedPin.Substring(6, 2), System.Globalization.NumberStyles.HexNumber)));

                // Pack the Access Bools into the array.
                byte[] auth = PackBoolsInByteArray(authority);
                // authority is packed eight floors per byte, and a null array throws. Eight zero
                // bytes and the enabled byte follow.
                bytes.AddRange(auth);
                bytes.AddRange(new byte[8]);
                bytes.Add(enabled);

                if (timezone != null)
                {
                    byte[] time = Instruction.Helpers.PackBoolsInByteArray(timezone);
                    // The packed time zone bytes are written in reverse order, last byte first.
                    // Example: sixteen flags with only the first set pack to 0x01, 0x00 and are
                    // sent as 0x00, 0x01.
                    bytes.AddRange(time.Reverse());
                }
                else
                {
                    // Without a timezone, sixteen flags with only the first set are used, which
                    // produces the 0x00, 0x01 pair.
                    byte[] time = Instruction.Helpers.PackBoolsInByteArray(new bool[] { true, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false });
                    bytes.AddRange(time.Reverse());
                }

                // If Valid is null then set it to 2099-01-01 23:59
                valid = valid ?? new DateTime(2099, 1, 1, 23, 59, 0);
                // The validity is five bytes: year minus 2000, month, day, hour and minute. The
                // default is sent as 99, 1, 1, 23, 59.
                bytes.AddRange(new byte[]
                {
                    (byte)(valid.Value.Year - 2000), (byte)valid.Value.Month, (byte)valid.Value.Day,
                    (byte)valid.Value.Hour, (byte)valid.Value.Minute
                });

                // Header.
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.AddCard, bytes.Count));

                // Tail.
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                // Return the bytes.
                return new Payload(bytes.ToArray(), "AddElevatorCard");
            }
            /// <summary>
            /// Builds one AddElevatorCards frame holding cards.Count records, each 50 bytes when
            /// AuthDoor packs to eight bytes. instructionNum is sent as two bytes low first, isLast
            /// as 0 or 1, and cardId as three bytes after the decrement. The header is written by
            /// hand because its length is known only after every record is added.
            /// </summary>
            public static Payload BatchElevatorCards(
                List<CardDetails> cards,
                bool isLast,
                int cardId = 1,
                int instructionNum = 1,
                bool[] timezone = null)
            {
                // Construct the payload.
                cardId--;
                // Bytes 0 to 6 follow the BuildHeaderBytes layout, with code 0x89 (the
                // AddElevatorCards value), address and door zero, and length placeholders at
                // indexes 5 and 6. Convert.ToByte throws OverflowException for more than 255
                // cards.
                List<byte> bytes = new List<byte>
                {
                    0x02, RandomByte(), 0x89, 0x00, 0x00, 0x00, 0x00,
                    (byte)(instructionNum),
                    (byte)(instructionNum >> 8),
                    Convert.ToByte(cards.Count),
                    Convert.ToByte(isLast),
                    (byte)(cardId),
                    (byte)(cardId >> 8),
                    (byte)(cardId >> 16)
                };

                for (int i = 0; i < cards.Count; i++)
                {
                    // Add the card id and number to the bytes array.
                    List<byte> cardByteArray = new List<byte>();

                    // BitConverter uses the machine's byte order; on little-endian platforms the
                    // first four bytes are the card number low byte first, as in AddElevatorCard.
                    byte[] readerFloorNumber = BitConverter.GetBytes(cards[i].CardNumber);
                    cardByteArray.Add(readerFloorNumber[0]);
                    cardByteArray.Add(readerFloorNumber[1]);
                    cardByteArray.Add(readerFloorNumber[2]);
                    cardByteArray.Add(readerFloorNumber[3]);

                    // Same F-padded PIN encoding as AddElevatorCard, four bytes per card.
                    string paddedPin = cards[i].Pin ?? "";
                    for (int padding = 8 - paddedPin.Length, j = 0; j < padding; j++)
                    {
                        paddedPin += "F";
                    }

                    cardByteArray.Add(Convert.ToByte(int.Parse(paddedPin.Substring(0, 2), System.Globalization.NumberStyles.HexNumber)));
                    cardByteArray.Add(Convert.ToByte(int.Parse(paddedPin.Substring(2, 2), System.Globalization.NumberStyles.HexNumber)));
                    cardByteArray.Add(Convert.ToByte(int.Parse(paddedPin.Substring(4, 2), System.Globalization.NumberStyles.HexNumber)));
                    cardByteArray.Add(Convert.ToByte(int.Parse(paddedPin.Substring(6, 2), System.Globalization.NumberStyles.HexNumber)));

                    // Twenty-one fixed bytes follow the PIN: eight zeros, ten zeros, one zero,
                    // then 0xFF and 0x00.
                    cardByteArray.AddRange(new byte[8]);
                    cardByteArray.AddRange(new byte[10]);
                    cardByteArray.AddRange(new byte[] { 0x00 });
                    cardByteArray.AddRange(new byte[] { 0xFF, 0x00 });

                    // Starts as 64 false flags, which pack to eight zero bytes. If reading
                    // AuthDoor throws, as with a null array, the empty catch keeps this default.
                    var doorAuths = new bool[64];
                    try
                    {
                        var list = new List<bool>();
                        for (int j = 0; j < cards[i].AuthDoor.Length; j++)
                        {
                            // Each AuthDoor byte becomes eight flags, least significant bit first,
                            // and PackBoolsInByteArray packs them back in that same order, so the
                            // bytes come out unchanged. An empty AuthDoor leaves the list empty
                            // and adds no authority bytes, which shortens the record.
                            var bitArray = new BitArray(new[] { cards[i].AuthDoor[j] }) { Length = 8 };
                            var boolArray = new bool[bitArray.Count];
                            bitArray.CopyTo(boolArray, 0);

                            list.AddRange(boolArray);
                        }
                        doorAuths = list.ToArray();
                    }
                    catch { }

                    byte[] auth = Instruction.Helpers.PackBoolsInByteArray(doorAuths);
                    cardByteArray.AddRange(auth);

                    // The name is always eight bytes, zero-padded or cut off by
                    // GetBytesFromString.
                    byte[] name = GetBytesFromString(cards[i].Name, 8);
                    cardByteArray.AddRange(name);
                    cardByteArray.Add((byte)(cards[i].ValidUntil.Year - 2000));
                    cardByteArray.Add((byte)(cards[i].ValidUntil.Month));
                    cardByteArray.Add((byte)(cards[i].ValidUntil.Day));
                    cardByteArray.Add((byte)(cards[i].ValidUntil.Hour));
                    cardByteArray.Add((byte)(cards[i].ValidUntil.Minute));

                    bytes.AddRange(cardByteArray);
                }

                // Header.
                bytes[5] = (byte)(bytes.Count - 7);
                // The data length is the list size minus the seven header bytes, stored low byte
                // at index 5 and high byte at index 6. It includes the seven batch fields before
                // the records. Example: two 50-byte records give 7 + 100 = 107, written as 0x6B,
                // 0x00.
                bytes[6] = (byte)((bytes.Count - 7) >> 8);

                // The zero is a checksum placeholder. CalculateChecksum's default offset of -2
                // then skips it and the end byte, so the XOR covers header and data only, just as
                // BuildTailBytes does.
                bytes.AddRange(new byte[] { 0x00, 0x03 });
                bytes[bytes.Count - 2] = CalculateChecksum(bytes.ToArray());

                // Return the bytes.
                return new Payload(bytes.ToArray(), "AddElevatorCards");
            }
            /// <summary>
            /// Builds one AddDoorCards frame (code 0x88). Unlike the elevator batch, it has no
            /// isLast byte, and the starting card ID is two bytes. Each record has four card number
            /// bytes, two or four PIN bytes, and exactly the first four AuthDoor bytes, which
            /// throws if there are fewer. It then adds five validity bytes if CardValidity is set
            /// and eight name bytes if NameFunction is set, so a record is 10 to 21 bytes.
            /// </summary>
            public static Payload BatchDoorCards(
                List<CardDetails> cards,
                ControllerFunctions functions,
                int cardId = 1,
                int instructionNum = 1)
            {
                // Construct the payload.
                cardId--;
                // The length placeholders at indexes 5 and 6 are filled in once all records are
                // added. More than 255 cards throws from Convert.ToByte.
                List<byte> bytes = new List<byte>
                {
                    0x02, RandomByte(), 0x88, 0x00, 0x00, 0x00, 0x00,
                    (byte)(instructionNum),
                    (byte)(instructionNum >> 8),
                    Convert.ToByte(cards.Count),
                    (byte)(cardId),
                    (byte)(cardId >> 8)
                };

                for (int i = 0; i < cards.Count; i++)
                {
                    // Add the card id and number to the bytes array.
                    byte[] readerFloorNumber = BitConverter.GetBytes(cards[i].CardNumber);
                    List<byte> cardByteArray = new List<byte>();
                    cardByteArray.Add(readerFloorNumber[0]);
                    cardByteArray.Add(readerFloorNumber[1]);
                    cardByteArray.Add(readerFloorNumber[2]);
                    cardByteArray.Add(readerFloorNumber[3]);

                    string paddedPin = cards[i].Pin ?? "";
                    for (int padding = 8 - paddedPin.Length, j = 0; j < padding; j++)
                    {
                        paddedPin += "F";
                    }

                    cardByteArray.Add(Convert.ToByte(int.Parse(paddedPin.Substring(0, 2), System.Globalization.NumberStyles.HexNumber)));
                    cardByteArray.Add(Convert.ToByte(int.Parse(paddedPin.Substring(2, 2), System.Globalization.NumberStyles.HexNumber)));

                    // Without PinHas4Bytes only the first four PIN characters are sent, so
                    // "12345678" becomes 0x12, 0x34 and the rest is dropped.
                    if (functions.PinHas4Bytes)
                    {
                        cardByteArray.Add(Convert.ToByte(int.Parse(paddedPin.Substring(4, 2), System.Globalization.NumberStyles.HexNumber)));
                        cardByteArray.Add(Convert.ToByte(int.Parse(paddedPin.Substring(6, 2), System.Globalization.NumberStyles.HexNumber)));
                    }

                    // Add the Access Authorities to the byte array.
                    cardByteArray.Add(cards[i].AuthDoor[0]);
                    cardByteArray.Add(cards[i].AuthDoor[1]);
                    cardByteArray.Add(cards[i].AuthDoor[2]);
                    cardByteArray.Add(cards[i].AuthDoor[3]);

                    if (functions.CardValidity)
                    {
                        // Add the card validity to the byte array.
                        cardByteArray.Add((byte)(cards[i].ValidUntil.Year - 2000));
                        cardByteArray.Add((byte)(cards[i].ValidUntil.Month));
                        cardByteArray.Add((byte)(cards[i].ValidUntil.Day));
                        cardByteArray.Add((byte)(cards[i].ValidUntil.Hour));
                        cardByteArray.Add((byte)(cards[i].ValidUntil.Minute));
                    }

                    if (functions.NameFunction)
                    {
                        // Add the card name to the byte array.
                        byte[] name = GetBytesFromString(cards[i].Name, 8);
                        cardByteArray.AddRange(name);
                    }

                    // Add to the Cards payload.
                    bytes.AddRange(cardByteArray);
                }

                // Header.
                bytes[5] = (byte)(bytes.Count - 7);
                // As in BatchElevatorCards, the length covers everything after the header: here
                // the five batch fields plus the records.
                bytes[6] = (byte)((bytes.Count - 7) >> 8);

                // Placeholder checksum, then the end byte. The default offset makes the XOR skip
                // both.
                bytes.AddRange(new byte[] { 0x00, 0x03 });
                bytes[bytes.Count - 2] = CalculateChecksum(bytes.ToArray());

                // Return the bytes.
                return new Payload(bytes.ToArray(), "AddDoorCards");
            }
            /// <summary>
            /// A frame with no data, like the Maintenance commands: nine bytes with a zero length.
            /// </summary>
            public static Payload DeleteAllCards()
            {
                List<byte> bytes = new List<byte>();

                // Header
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.DeleteAllCards, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), "DeleteAllCards");
            }
            /// <summary>
            /// Changes a card already in the system to enable or disable it, enabling it by default.
            /// </summary>
            /// <param name="cardId">Card ID for that card, found when reading card numbers.</param>
            /// <param name="enabled">True to enable it, false to disable it.</param>
            /// <returns>Payload to be sent to the controller to change card status.</returns>
            public static Payload UpdateCardState(int cardId, bool enabled)
            {
                // Convert the card id into bytes.
                cardId--;
                // The card ID is decremented and sent as two bytes, low first, so IDs above 65536
                // lose their upper bits. Example: card ID 300 becomes 299 = 0x012B, sent as 0x2B,
                // 0x01.
                byte cardIdLowByte = (byte)(cardId);
                byte cardIdHighByte = (byte)(cardId >> 8);
                // The data is four bytes: the ID pair, 1 or 0 for enabled, and a trailing zero.
                List<byte> bytes = new List<byte>
                {
                    cardIdLowByte, cardIdHighByte,
                    Convert.ToByte(enabled),
                    0x00
                };

                // Header 
                bytes.InsertRange(0, BuildHeaderBytes(InstructionLookup.UpdateCardState, bytes.Count));

                // Tail
                bytes.AddRange(BuildTailBytes(bytes.ToArray()));

                return new Payload(bytes.ToArray(), (enabled) ? "UpdateCardState=1" : "UpdateCardState=0");
            }
        }

        /// <summary>
        /// Instruction codes placed in byte 2 of each frame. BuildHeaderBytes casts them to byte,
        /// so each value must fit in one byte. The Description texts are labels and are not written
        /// into frames. AddDoorCards and AddElevatorCards hold the 0x88 and 0x89 that the batch
        /// builders write as literals.
        /// </summary>
        internal enum InstructionLookup : int
        {
            [Description("Reset Controller")]
            ResetController = 0x04,
            [Description("Restart Controller")]
            RestartController = 0x05,
            /// <summary>
            /// Both SetDoorControllerParameter and SetElevatorControllerParameter send this code.
            /// </summary>
            [Description("Set Controller Parameter")]
            SetParameter = 0x63,
            [Description("Sync Time & Date to Controller")]
            TimeSync = 0x07,
            [Description("Set Network Configurations")]
            NetworkConfig = 0x08,
            [Description("Add a Holiday")]
            AddHoliday = 0x09,
            [Description("Add an Access Schedule")]
            AddAccessSchedule = 0x0D,
            [Description("Delete all Holidays")]
            DeleteAllHolidays = 0x0C,
            [Description("Delete Access Schedule")]
            DeleteAccessSchedule = 0x0F,
            [Description("Set Alarm Output")]
            AlarmOutput = 0x18,
            [Description("Set Fire Alarm Output")]
            FireAlarmOutput = 0x19,
            [Description("Open a Door")]
            OpenDoor = 0x2C,
            [Description("Open a Door (Hold Open)")]
            OpenDoorHold = 0x2D,
            [Description("Close a Door")]
            CloseDoor = 0x2E,
            /// <summary>
            /// Lock and Unlock both use this code and tell the actions apart by their data byte.
            /// </summary>
            [Description("Lock/Unlock a Door")]
            LockDoor = 0x2F,
            [Description("Set Door Parameter")]
            DoorParameter = 0x61,

            [Description("Card State Event")]
            CardStateRecord = 0x52,
            [Description("Card Swipe Event")]
            CardSwipeRecord = 0x53,
            [Description("Alarm Event")]
            AlarmRecord = 0x54,
            [Description("Controller Status Event")]
            ControllerState = 0x56,

            [Description("Update Card State")]
            UpdateCardState = 0x66,
            [Description("Delete Card")]
            DeleteElevatorCard = 0x12,
            [Description("Delete Card")]
            DeleteDoorCard = 0x16,
            [Description("Delete all Cards")]
            DeleteAllCards = 0x17,
            [Description("Add a Card")]
            AddCard = 0x62,
            [Description("Add Door Cards")]
            AddDoorCards = 0x88,
            [Description("Add Elevator Cards")]
            AddElevatorCards = 0x89
        }
    }
}
