/*
 * Drives each programmer job end to end. BluetoothAdapterStandIn links a ProgrammerStandIn, and
 * Acquire wraps it in an Incus or AHPro3 chosen by address. Each test then reaches the same device
 * through StandIn to set its battery or flash, or to read back what a job wrote. xUnit builds a
 * new class instance for every test, so each test gets its own adapter with fresh programmers and
 * no open link.
 */
using System;
using System.Linq;
using DORRAVEL.Comms.AutoDetect;
using DORRAVEL.Comms.Managed.StandIns;
using DynamicHearing.Eulear.EulearApi;
using Xunit;

namespace DORRAVEL.Comms.Managed.Tests
{
    /// <summary>
    /// One test a job, through the Bluetooth adapter and programmer stand-ins as a caller joins them
    /// </summary>
    public class JobTests
    {
        private static readonly byte[] Data = { 0x11, 0x22, 0x33 };

        private readonly BluetoothAdapterStandIn adapter = new BluetoothAdapterStandIn();

        /// <summary>
        /// Casts whatever the adapter has linked, so it is meaningful only after Acquire and names
        /// the device the current job talks to.
        /// </summary>
        private ProgrammerStandIn StandIn => (ProgrammerStandIn)adapter.CurrentlyConnectedDevice;

        private AhpBase Acquire(string address)
        {
            var device = adapter.AcquireDevice(address);
            // Only the Incus address gives an Incus; any other address gives an AHPro3.
            return address == BluetoothAdapterStandIn.IncusAddress ? (AhpBase)new Incus(device) : new AHPro3(device);
        }

        private static byte[] RoundTrip(DorravelTransport transport)
        {
            // The programmer stores written bytes as the aid's memory and answers a read from it,
            // so a working transport returns the same three bytes.
            transport.SendData(Data);
            return transport.ReceiveData(Data.Length).ToArray();
        }

        private class FaultedAdapter : BluetoothAdapterStandIn
        {
            /// <summary>
            /// Only this flag differs from the base class, and acquiring through it must throw
            /// InvalidOperationException.
            /// </summary>
            protected override bool IsPlatformAdapterAvailable => false;
        }

        [Fact]
        public void AcquireDeviceLinksOneProgrammerAtATime()
        {
            var device = adapter.AcquireDevice(BluetoothAdapterStandIn.IncusAddress);

            Assert.True(device.IsConnected);
            Assert.Same(device, adapter.CurrentlyConnectedDevice);
            // A second link is refused while one is open; closing the first frees the adapter for
            // another address.
            Assert.Throws<InvalidOperationException>(() => adapter.AcquireDevice(BluetoothAdapterStandIn.Ahpro3Address));

            device.Close();

            Assert.Equal(BluetoothAdapterStandIn.Ahpro3Address, adapter.AcquireDevice(BluetoothAdapterStandIn.Ahpro3Address).Address);
            Assert.Throws<InvalidOperationException>(() => new FaultedAdapter().AcquireDevice(BluetoothAdapterStandIn.IncusAddress));
        }

        [Fact]
        public void IncusReadsItsBatteryVoltage()
        {
            var incus = (Incus)Acquire(BluetoothAdapterStandIn.IncusAddress);
            // BatteryLevel 85 must give 0.9 V, since 85 × 0.0105882… = 0.9, checked to nine
            // decimal places.
            StandIn.BatteryLevel = 85;

            Assert.True(incus.TryGetBatteryVoltage(out var volts));
            Assert.Equal(0.9, volts, 9);
        }

        [Theory]
        [InlineData(BluetoothAdapterStandIn.IncusAddress, 0x3780)]
        [InlineData(BluetoothAdapterStandIn.Ahpro3Address, 0x3F80)]
        public void GetFirmwareVersionReadsTheVersionPage(string address, int versionPageAddress)
        {
            var programmer = Acquire(address);
            // Writes 7 little-endian into the last four bytes of the version page. For an Incus
            // that is 0x3780, the last page from 0x1C00; for an AHPro3 it is 0x3F80, the last page
            // of the 16 KiB flash.
            Array.Copy(BitConverter.GetBytes(7), 0, StandIn.Flash, versionPageAddress + 124, 4);

            Assert.Equal(7, programmer.GetFirmwareVersion());
        }

        [Theory]
        [InlineData(BluetoothAdapterStandIn.IncusAddress)]
        [InlineData(BluetoothAdapterStandIn.Ahpro3Address)]
        public void EnsureFirmwareUpgradedWritesAnOlderProgrammerOnce(string address)
        {
            var progress = new ProgressLog();
            var programmer = Acquire(address);
            // Captured before the job because the update closes the link, as asserted below.
            var standIn = StandIn;

            // A blank flash of 0xFF bytes must lead to an update that writes every page and
            // reports Updated at 100%.
            Assert.True(programmer.EnsureFirmwareUpgraded(progress));
            Assert.Equal((FirmwareStatus.Updated, 100), progress.Last());
            Assert.False(standIn.IsConnected);
            var provider = address == BluetoothAdapterStandIn.IncusAddress ? (IAhpFirmwareProvider)new Incus.IncusFirmwareProvider() : new AHPro3.AHPro3FirmwareProvider();
            using (provider as IDisposable)
            {
                // Every provider page must now sit at its own address in the flash.
                Assert.All(provider.FirmwarePages, page => Assert.Equal(page.Value, standIn.Flash.Skip(page.Key).Take(page.Value.Length)));
            }

            // The adapter keeps one programmer per address, so this links the same flash, which
            // already holds the new version, and no update is needed.
            Assert.False(Acquire(address).EnsureFirmwareUpgraded(progress));
            Assert.Equal((FirmwareStatus.UpdateNotRequired, 100), progress.Last());
        }

        [Fact]
        public void IsHardwareDetectedTellsWhichSideHasAnAid()
        {
            var ahpro3 = Acquire(BluetoothAdapterStandIn.Ahpro3Address);

            // The AHPro3 programmer was built with an aid on the left cable only.
            Assert.True(ahpro3[ProgrammerCable.Left].IsHardwareDetected());
            Assert.False(ahpro3[ProgrammerCable.Right].IsHardwareDetected());
        }

        [Fact]
        public void TransportsCarryDataToTheAidsAndTheLastToCloseEndsTheLink()
        {
            var incus = Acquire(BluetoothAdapterStandIn.IncusAddress);
            // Both sides of one Incus share its link: the left uses I2C and the right uses SDA
            // because enforceSda is set.
            var left = incus[ProgrammerCable.Left].CreateTransport(DetectedHearingAid.Wolverine, false);
            var right = incus[ProgrammerCable.Right].CreateTransport(DetectedHearingAid.Voyageur, true);

            Assert.Equal(CommsProtocol.I2C, left.Protocol);
            Assert.Equal(CommsProtocol.SDA, right.Protocol);
            Assert.Equal(Data, RoundTrip(left));
            // Only the first three bytes of the SDA answer are compared.
            Assert.Equal(Data, RoundTrip(right).Take(Data.Length));
            // A side that already holds an open transport can't be given another one.
            Assert.Throws<InvalidOperationException>(() => incus[ProgrammerCable.Left].CreateTransport(DetectedHearingAid.Wolverine, false));

            // The link stays open until the last transport on it closes.
            left.Close();
            Assert.True(incus.IsOpen);
            right.Close();
            Assert.False(incus.IsOpen);
        }

        [Fact]
        public void DebugTransportCarriesDataToTheAid()
        {
            var incus = Acquire(BluetoothAdapterStandIn.IncusAddress);

            Assert.Equal(Data, RoundTrip(incus[ProgrammerCable.Right].CreateTransport(EzairoI2cPortKind.ePxU)));
        }

        [Fact]
        public void DetectionInterfaceReadsAndWritesTheAid()
        {
            var detection = Acquire(BluetoothAdapterStandIn.IncusAddress)[ProgrammerCable.Right].CreateDetectionInterface();

            detection.WriteI2C(Data);

            Assert.Equal(Data, detection.ReadI2C(Data.Length));
            // Both reads use the same memory of the right side. Asking for five bytes over SDA
            // gives the three written by WriteI2C followed by two zeros, because the programmer
            // pads a short memory to the count asked.
            Assert.Equal(Data.Concat(new byte[2]), detection.ReadSDA(new byte[] { 0x80, 0x00, 0x0B }, Data.Length + 2));
            // This call is only checked not to throw.
            detection.TimingSDA();
        }

        [Fact]
        public void LoggersRecordTheTransportsTraffic()
        {
            var transport = Acquire(BluetoothAdapterStandIn.IncusAddress)[ProgrammerCable.Left].CreateTransport(DetectedHearingAid.Wolverine, false);
            var commands = new CommandLogger { IsLogging = true };
            var bytes = new ByteCountLogger();
            var timing = new TimingLogger();
            transport.Loggers.Add(commands);
            transport.Loggers.Add(bytes);
            transport.Loggers.Add(timing);

            transport.SendData(Data);
            commands.LogNote("sent");
            transport.ReceiveData(2);
            var sendingTime = timing.SendingTime;
            // Turning logging off stops CommandLogger only. The second send is still counted (2 ×
            // 3 bytes) and timed, but it is not dumped.
            commands.IsLogging = false;
            transport.SendData(Data);

            // Dumps keep direction-tagged hex traffic and notes in the order they happened.
            Assert.Equal(new[] { "(Out): 11 22 33", "sent", "(In): 11 22" }, commands.LoggedAnnotatedTrafficDumps.Select(dump => dump.Item2));
            Assert.Equal(2 * Data.Length, bytes.SendByteCount);
            Assert.Equal(2, bytes.ReceiveByteCount);
            Assert.True(sendingTime > TimeSpan.Zero && timing.SendingTime > sendingTime && timing.ReceivingTime > TimeSpan.Zero);
        }

        [Fact]
        public void DeviceModeReachesTheLink()
        {
            var incus = Acquire(BluetoothAdapterStandIn.IncusAddress);

            // Safe mode must reach the device as a 100 ms yield wait, and Fast as 1 ms.
            incus.DeviceMode = CommsDeviceMode.Safe;
            Assert.Equal(TimeSpan.FromMilliseconds(100), StandIn.YieldWaitTime);

            incus.DeviceMode = CommsDeviceMode.Fast;
            Assert.Equal(TimeSpan.FromMilliseconds(1), StandIn.YieldWaitTime);
        }
    }
}
