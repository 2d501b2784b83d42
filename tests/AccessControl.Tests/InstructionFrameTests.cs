/*
 * Pins the byte layout of request frames built by Instruction. AssertFrame checks every fixed
 * field, the little-endian payload length, the XOR checksum and the end byte. Each fact feeds it
 * the command byte, door and payload its builder must produce.
 */
using System.Collections.Generic;
using System.Linq;
using IxviLio;
using Xunit;

namespace AccessControl.Tests
{
    public class InstructionFrameTests
    {
        private static byte Xor(IEnumerable<byte> bytes)
        {
            byte check = 0;
            foreach (byte b in bytes)
            {
                check ^= b;
            }
            return check;
        }

        // Every frame: 02 | random | command | address | door | length low | length high | payload | XOR | 03.
        private static void AssertFrame(byte[] frame, byte command, byte door, byte[] payload)
        {
            Assert.Equal(0x02, frame[0]);
            Assert.Equal(command, frame[2]);
            // The address byte is expected to be zero in every frame, while the random byte at
            // index 1 is left unchecked.
            Assert.Equal(0x00, frame[3]);
            Assert.Equal(door, frame[4]);
            Assert.Equal(payload.Length & 0xFF, frame[5]);
            Assert.Equal(payload.Length >> 8, frame[6]);
            Assert.Equal(payload, frame.Skip(7).Take(payload.Length).ToArray());
            // Seven header bytes, the payload, then checksum and end byte, so a door command with
            // no payload is 9 bytes long.
            Assert.Equal(7 + payload.Length + 2, frame.Length);
            // The checksum covers every byte before it, the 0x02 start byte included, folded
            // together by Xor.
            Assert.Equal(Xor(frame.Take(frame.Length - 2)), frame[frame.Length - 2]);
            Assert.Equal(0x03, frame[frame.Length - 1]);
        }

        [Fact]
        public void DoorCommandsCarryTheDoorAndNoPayload()
        {
            AssertFrame(Instruction.Control.Open(1).Request, 0x2C, 1, new byte[0]);
            AssertFrame(Instruction.Control.HoldOpen(3).Request, 0x2D, 3, new byte[0]);
            AssertFrame(Instruction.Control.Close(2).Request, 0x2E, 2, new byte[0]);
        }

        [Fact]
        public void LockAndUnlockShareTheCommandAndDifferInThePayloadByte()
        {
            AssertFrame(Instruction.Control.Lock(4).Request, 0x2F, 4, new byte[] { 0x01 });
            // Both frames carry length bytes 01 00, and only the payload byte tells lock (01) from
            // unlock (00).
            AssertFrame(Instruction.Control.Unlock(4).Request, 0x2F, 4, new byte[] { 0x00 });
        }

        [Fact]
        public void ElevatorCardIdIsSentLowByteFirstAsInTheBatch()
        {
            // Card 301 is slot 300 = 0x00012C.
            byte[] single = Instruction.Card.AddElevatorCard(301, 5001, new bool[64]).Request;

            Assert.Equal(new byte[] { 0x2C, 0x01, 0x00 }, single.Skip(7).Take(3));
        }
    }
}
