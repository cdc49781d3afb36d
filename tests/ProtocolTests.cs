// The frame rules of TalvoZo's CaldelixProtocol, as CaldelixUsb and CaldelixSerial use them.
using System.Collections.Generic;
using System.Linq;
using TalvoZo;
using Xunit;

namespace Tests
{
    public class ProtocolTests
    {
        readonly CaldelixProtocol protocol = new CaldelixProtocol();

        [Fact]
        public void FrameHoldsHeaderLengthHeadMessageAndCheckByte()
        {
            // The head is 4 bytes and the message 2, so the length byte after the 3 header bytes
            // is 6. The frame is header, length, head, message, then one check byte.
            byte[] frame = protocol.MakeFrame(new byte[] { 7, 0, 0, 0 }, 4, new byte[] { 0xAA, 0xBB }, 2);
            Assert.Equal(protocol.HEADER, frame.Take(3));
            Assert.Equal(new byte[] { 6, 7, 0, 0, 0, 0xAA, 0xBB }, frame.Skip(3).Take(7));
            // One head byte and no message give the shortest frame.
            Assert.Equal(protocol.MIN_FRAME_LENGTH, protocol.MakeFrame(new byte[] { protocol.A_ACK }, 1).Length);
            // found after leading noise, with its own check byte or the one given
            var received = new List<byte> { 1, 2 };
            received.AddRange(frame);
            // The second argument is where the frame starts, after the 2 noise bytes. -1 has the
            // check byte computed from the frame.
            Assert.True(protocol.VerifyFrame(received, 2, -1));
            Assert.True(protocol.VerifyFrame(received, 2, frame[frame.Length - 1]));
            // Starting one byte too early must fail.
            Assert.False(protocol.VerifyFrame(received, 1, -1));
        }

        [Fact]
        public void BadCheckByteIsRejected()
        {
            byte[] frame = protocol.MakeFrame(new byte[] { 1, 2, 3, 4 }, 4);
            frame[frame.Length - 1] ^= 0x01;
            Assert.False(protocol.VerifyFrame(frame.ToList(), 0, -1));
            frame[5] ^= 0x80; // a changed message byte with the old check byte
            // Flipping this bit back restores the original check byte, so only the message byte
            // differs.
            frame[frame.Length - 1] ^= 0x01;
            Assert.False(protocol.VerifyFrame(frame.ToList(), 0, -1));
            Assert.False(protocol.VerifyFrame(frame.ToList(), 0, frame[frame.Length - 1] ^ 0xFF));
        }

        [Fact]
        public void FrameCutShortIsRejectedWithoutThrowing()
        {
            byte[] frame = protocol.MakeFrame(new byte[24], 24);
            // Every prefix shorter than the whole frame is rejected without an exception.
            for (int n = 0; n < frame.Length; n++)
                Assert.False(protocol.VerifyFrame(frame.Take(n).ToList(), 0, -1));
            Assert.False(protocol.VerifyFrame(frame.ToList(), frame.Length - 2, -1));
            // Starts near or past the end must also fail quietly.
            Assert.False(protocol.VerifyFrame(frame.ToList(), frame.Length + 3, -1));
        }

        [Fact]
        public void KeyDependsOnTheChallenge()
        {
            uint key = protocol.GetKey(new byte[] { 1, 2, 3, 4 });
            Assert.Equal(key, protocol.GetKey(new byte[] { 1, 2, 3, 4 }));
            Assert.NotEqual(key, protocol.GetKey(new byte[] { 1, 2, 3, 5 }));
        }
    }
}
