/*
 * Tests McuProtocol, which builds fixed-length reports from a header, command, channel and body,
 * and parses device reports back into McuFrame values. It also tests McuLimits, which checks
 * settings against a device kind. Input and Beat build the two event reports the same way the
 * device would, and ScoringTests reuses them to drive SessionEngine. IsReply checks that a reply
 * has the right header, command, channel and body length for its command. TryEvent accepts only
 * well-formed event reports for the expected header.
 */
using System;
using System.Linq;
using Dorlerio.Core;
using Xunit;

namespace Dorlerio.Tests
{
    public class ProtocolTests
    {
        const byte Header = 0x43;

        // A 0x51 input report as the Bench writes it: counter, flag, magnitude, zone.
        internal static byte[] Input(int counter, int error) =>
            McuProtocol.Packet(Header, 0x51, 0, (byte)(counter >> 8), (byte)counter, 0,
                (byte)(Math.Abs(error) >> 8), (byte)Math.Abs(error), (byte)(error >= 0 ? 1 : 3));

        /// <summary>
        /// The beat counter goes big-endian into the last two body bytes; the earlier body bytes
        /// stay zero.
        /// </summary>
        internal static byte[] Beat(int counter) => McuProtocol.Packet(Header, 0x50, 0, 0, 0, (byte)(counter >> 8), (byte)counter);

        [Fact]
        public void ConfigureSendsTheSessionAsPackets()
        {
            var settings = new SessionSettings { TempoBpm = 54, SobMs = 15, DifficultyMs = 100 };
            settings.Volumes[0] = McuProtocol.PercentToRaw(50);
            var packets = McuProtocol.Configure(McuProtocol.Header(McuKind.BrainBeat), settings, 50, 5);

            // Configure turns one session into six packets, each exactly ReportLength bytes long.
            Assert.Equal(6, packets.Count);
            Assert.All(packets, p => Assert.Equal(McuProtocol.ReportLength, p.Length));
            Assert.Equal("00 3A 43 04 00 00 36 3A 45 00 00 00 00 00 00 00 00", McuProtocol.Hex(packets[0]));
            Assert.Equal(new byte[] { 0x05, 0, 0x00, 0x37, 0 }, packets[3].Skip(3).Take(5).ToArray());
            Assert.Equal(new byte[] { 0x02, 1, 0, 63 }, packets[5].Skip(3).Take(4).ToArray());
            // IMHome uses a different header from the one used here, which TryEvent's header check
            // relies on.
            Assert.Equal(0x4B, McuProtocol.Header(McuKind.IMHome));
        }

        [Fact]
        public void ValidateRefusesASobWiderThanDifficulty()
        {
            var settings = new SessionSettings { SobMs = 20, DifficultyMs = 15 };
            // Configure validates before building anything, so an SOB window wider than the
            // difficulty never reaches the device.
            Assert.Throws<ArgumentException>(() => McuProtocol.Configure(Header, settings, 50, 5));
        }

        [Fact]
        public void TryEventReadsBeatsAndInputs()
        {
            // Counter 300 spans both counter bytes (0x01, 0x2C). The error -42 comes back as
            // magnitude 42 with zone 3, the negative side.
            Assert.True(McuProtocol.TryEvent(Input(300, -42), Header, out var input));
            Assert.Equal(0x51, input.Command);
            Assert.Equal(300, input.Counter);
            Assert.Equal(42, input.Magnitude);
            Assert.Equal(3, input.Zone);

            Assert.True(McuProtocol.TryEvent(Beat(7), Header, out var beat));
            Assert.Equal(7, beat.Counter);
            // An end event (0x52) with a short body still parses.
            Assert.True(McuProtocol.TryEvent(McuProtocol.Packet(Header, 0x52, 0, 0), Header, out var end));
            Assert.Equal(0x52, end.Command);
        }

        [Fact]
        public void TryEventRefusesMalformedReports()
        {
            Assert.False(McuProtocol.TryEvent(Input(1, 5), 0x4B, out _));                              // other device's header
            Assert.False(McuProtocol.TryEvent(McuProtocol.Packet(Header, 0x50, 0, 0, 1, 0, 0), Header, out _)); // counter past 16 bits
            Assert.False(McuProtocol.TryEvent(McuProtocol.Packet(Header, 0x51, 0, 0, 1), Header, out _));       // end mark too early
            Assert.False(McuProtocol.TryEvent(Input(1, 5).Take(16).ToArray(), Header, out _));                // short report
            Assert.False(McuProtocol.TryEvent(McuProtocol.Packet(Header, 0x51, 1, 0, 1, 0, 0, 5, 1), Header, out _)); // not channel 0
            Assert.False(McuProtocol.TryEvent(McuProtocol.Packet(Header, 0x04, 0, 0, 1), Header, out _));       // not an event
        }

        [Fact]
        public void IsReplyChecksTheBodyLengthOfEachCommand()
        {
            // Firmware replies carry eight ASCII characters in the body, and Text reads them back
            // as a string.
            var firmware = McuProtocol.Packet(Header, 0x0F, 0, (byte)'B', (byte)'B', (byte)'C', (byte)'0', (byte)'1', (byte)'.', (byte)'0', (byte)'4');
            Assert.True(McuProtocol.IsReply(firmware, Header, 0x0F, 0));
            Assert.Equal("BBC01.04", McuProtocol.Text(firmware));
            // The same command with a two-byte body is not a valid firmware reply.
            Assert.False(McuProtocol.IsReply(McuProtocol.Packet(Header, 0x0F, 0, 1, 2), Header, 0x0F, 0));
            // Ordinary replies carry one accept byte; the master level (0x03) carries two.
            Assert.True(McuProtocol.IsReply(McuProtocol.Packet(Header, 0x04, 0, 1), Header, 0x04, 0));
            // A reply on channel 1 does not answer a request on channel 0.
            Assert.False(McuProtocol.IsReply(McuProtocol.Packet(Header, 0x04, 1, 1), Header, 0x04, 0));
            Assert.False(McuProtocol.IsReply(McuProtocol.Packet(Header, 0x04, 0, 1, 0), Header, 0x04, 0));
            Assert.True(McuProtocol.IsReply(McuProtocol.Packet(Header, 0x03, 1, 0x01, 0x2C), Header, 0x03, 1));
            // Putting the control code 0x07 in the text makes Text throw instead of returning it.
            firmware[7] = 0x07;
            Assert.Throws<ArgumentException>(() => McuProtocol.Text(firmware));
        }

        [Fact]
        public void VolumeAndWordsStayInRange()
        {
            // Word writes 300 big-endian, so the two bytes are 0x01 and 0x2C.
            Assert.Equal(new byte[] { 0x01, 0x2C }, McuProtocol.Word(Header, 4, 0, 300).Skip(5).Take(2).ToArray());
            // Converting 50 percent to raw and back loses nothing.
            Assert.Equal(50, McuProtocol.RawToPercent(McuProtocol.PercentToRaw(50)));
            // VolumeRaw refuses these arguments as out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => McuProtocol.VolumeRaw(Header, 6, 10));
            // Eleven body bytes are more than one packet can hold.
            Assert.Throws<ArgumentException>(() => McuProtocol.Packet(Header, 1, 0, new byte[11]));
            Assert.Equal(new byte[] { 1, 0xAB }, McuProtocol.FromHex("01 AB"));
            var loud = new SessionSettings();
            loud.Volumes[2] = 128;
            // A stored volume of 128 fails Validate.
            Assert.Throws<ArgumentException>(() => loud.Validate());
            // Limits depend on the device kind: IMHome refuses SOB 60 with a readable message,
            // while BrainBeat accepts the same settings and returns null.
            Assert.Equal("This MCU accepts SOB 5 to 50 ms.", McuLimits.Problem(McuKind.IMHome, new SessionSettings { SobMs = 60, DifficultyMs = 100 }, 100));
            Assert.Null(McuLimits.Problem(McuKind.BrainBeat, new SessionSettings { SobMs = 60, DifficultyMs = 100 }, 100));
        }
    }
}
