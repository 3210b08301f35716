/*
 * Runs Incus and AHPro3 against ReplayDevice, which returns one canned reply per send, so
 * malformed frames, non-Ok codes, timeouts and a failed update can be set up exactly. A reply
 * frame is start byte, command, return code, two-byte little-endian length, data and, after
 * non-empty data, the end byte. Ahpro3Reply builds one with the AHPro3 bytes 0xD0 and 0xD1; the
 * Incus frames here use 0x54 and 0x55.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DynamicHearing.Eulear.EulearApi;
using Xunit;

namespace DORRAVEL.Comms.Managed.Tests
{
    /// <summary>
    /// The framing, return codes and error paths that the jobs rest on, against replayed programmer replies
    /// </summary>
    public class ProgrammerRuleTests
    {
        private static byte[] Ahpro3Reply(AhpCommand command, params byte[] data)
            => new byte[] { 0xD0, (byte)command, 0x00, (byte)data.Length, (byte)(data.Length >> 8) }
                .Concat(data)
                .Concat(data.Length > 0 ? new byte[] { 0xD1 } : new byte[0])
                .ToArray();

        [Theory]
        [InlineData(new byte[] { 0x99, 0x0E, 0x00, 0x01, 0x00, 0x80, 0x55 })] // wrong start byte
        [InlineData(new byte[] { 0x54, 0x0A, 0x00, 0x01, 0x00, 0x80, 0x55 })] // wrong command
        [InlineData(new byte[] { 0x54, 0x0E, 0x00, 0x00, 0x00 })] // shorter than expected
        [InlineData(new byte[] { 0x54, 0x0E, 0x00, 0x01, 0x00, 0x80, 0x99 })] // no end byte
        public void MalformedRepliesAreRefused(byte[] reply)
        {
            var incus = new Incus(new ReplayDevice(reply));

            Assert.Throws<TransportException>(() => incus.TryGetBatteryVoltage(out _));
        }

        [Fact]
        public void ReturnCodesOtherThanOkAreThrown()
        {
            var failed = new byte[] { 0x54, 0x0E, (byte)AhpReturnCode.TaskFailed, 0x00, 0x00 };
            // The first TaskFailed makes TryGetBatteryVoltage return false. The second, read
            // directly, is thrown as AhpException carrying its code. The Timeout reply becomes a
            // HearingAidDisconnectionException.
            var incus = new Incus(new ReplayDevice(failed, failed, new byte[] { 0x54, 0x0E, (byte)AhpReturnCode.Timeout, 0x00, 0x00 }));

            Assert.False(incus.TryGetBatteryVoltage(out _));
            incus.SendIncusCommand(AhpCommand.CheckBattery, null);
            Assert.Equal(AhpReturnCode.TaskFailed, Assert.Throws<AhpException>(() => incus.ReceiveIncusResponse(AhpCommand.CheckBattery, 1)).ErrorCode);
            Assert.Throws<HearingAidDisconnectionException>(() => incus.TryGetBatteryVoltage(out _));
        }

        [Fact]
        public void ReceiveDataTimesOutWhenNoDataComes()
        {
            var stopwatch = Stopwatch.StartNew();

            Assert.Equal(AhpReturnCode.Timeout, Assert.Throws<AhpException>(() => new ReplayDevice().ReceiveData(1)).ErrorCode);
            // ReplayDevice cuts the wait to 50 ms, so an empty reply queue must still wait at
            // least that long before reporting Timeout.
            Assert.True(stopwatch.Elapsed >= TimeSpan.FromMilliseconds(50));
        }

        [Fact]
        public void CommandsAreFramedWithTheirPayloadLength()
        {
            var device = new ReplayDevice();
            var incus = new Incus(device);

            incus.SendIncusCommand(AhpCommand.SetSide, new byte[] { 0x01 });
            incus.SendIncusCommand(AhpCommand.DetectHardware, new byte[0]);

            // Command frames are start byte, command and two-byte length, followed by the payload
            // and end byte only when a payload exists. So SetSide takes six bytes and an empty
            // DetectHardware takes four.
            Assert.Equal(new[] { new byte[] { 0x54, 0x01, 0x01, 0x00, 0x01, 0x55 }, new byte[] { 0x54, 0x0A, 0x00, 0x00 } }, device.Sent);
            // 0x10000 bytes don't fit the two-byte length field.
            Assert.Throws<ArgumentException>(() => incus.SendIncusCommand(AhpCommand.FlashWrite, new byte[0x10000]));
        }

        [Fact]
        public void AnUpdateFailsWhenAPageDoesNotVerifyTwice()
        {
            var blankPage = Ahpro3Reply(AhpCommand.FlashRead, Enumerable.Repeat((byte)0xFF, 128).ToArray());
            var eraseAndWrite = new[] { Ahpro3Reply(AhpCommand.FlashErase), Ahpro3Reply(AhpCommand.FlashWrite) };
            // The replies are used in order: a version-page read, Update, then an erase and write
            // for each of 128 pages. Next come a read that is still blank, one more erase and
            // write, a second blank read, and StartAhpro3. The second failed check must fail the
            // update.
            var device = new ReplayDevice(new[] { blankPage, Ahpro3Reply(AhpCommand.Update) }
                .Concat(Enumerable.Repeat(eraseAndWrite, 128).SelectMany(pair => pair))
                .Concat(new[] { blankPage }).Concat(eraseAndWrite)
                .Concat(new[] { blankPage, Ahpro3Reply(AhpCommand.StartAhpro3) })
                .ToArray());
            var progress = new ProgressLog();

            Assert.Throws<IOException>(() => new AHPro3(device).EnsureFirmwareUpgraded(progress));
            Assert.Equal(FirmwareStatus.UpdateFailed, progress.Last().status);
            // Even a failed update closes the link.
            Assert.False(device.IsConnected);
        }

        [Fact]
        public void SdaRefusesPlatformsOtherThanWolverineAndVoyageur()
        {
            var incus = new Incus(new ReplayDevice());

            // Unknown is neither Wolverine nor Voyageur, so building an SDA transport for it
            // throws.
            Assert.Throws<InvalidOperationException>(() => new AhpSdaTransport(HearingAidPlatform.Unknown, incus, ProgrammerCable.Left));
        }
    }
}
