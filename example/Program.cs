/*
 * Reads the bytes to send from the command line, then opens an Incus programmer through the
 * Bluetooth adapter to report its battery and firmware and bring the firmware up to date. It opens
 * the Incus again, checks for an aid on each cable, and echoes the bytes over a left transport
 * with loggers, a right transport with SDA enforced, the left debug port and the right detection
 * interface. It then closes the transports and checks an AHPro3's firmware twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORRAVEL.Comms.AutoDetect;
using DORRAVEL.Comms.Managed.StandIns;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed.Example
{
    /// <summary>
    /// A caller's part: links to the programmer stand-ins through the Bluetooth adapter stand-in and
    /// runs each job of the library once, sending the bytes given as hex on the command line
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Each argument is parsed as base 16, so "A0 1" gives {0xA0, 0x01}. A value above FF
            // such as "100" throws before any device is acquired.
            var data = args.Length > 0 ? args.Select(arg => Convert.ToByte(arg, 16)).ToArray() : new byte[] { 0x01, 0x02, 0x03 };
            var adapter = new BluetoothAdapterStandIn();
            var progress = new ConsoleProgress();

            // The first Incus is disposed when this block ends, before the second one is created,
            // so the two never hold the device at once.
            using (var incus = new Incus(adapter.AcquireDevice(BluetoothAdapterStandIn.IncusAddress)))
            {
                // A false result prints the failure text instead of a voltage; a true one prints
                // three decimals, e.g. 3.7 as "3.700".
                Console.WriteLine(incus.TryGetBatteryVoltage(out var volts) ? $"Incus battery: {volts:F3} V" : "Incus battery: the programmer failed");
                Console.WriteLine($"Incus firmware version: {incus.GetFirmwareVersion()}");
                Console.WriteLine($"Incus firmware updated: {incus.EnsureFirmwareUpgraded(progress)}");
            }

            using (var incus = new Incus(adapter.AcquireDevice(BluetoothAdapterStandIn.IncusAddress)))
            {
                Console.WriteLine($"Aid detected: left {incus[ProgrammerCable.Left].IsHardwareDetected()}, right {incus[ProgrammerCable.Right].IsHardwareDetected()}");

                var commandLogger = new CommandLogger { IsLogging = true };
                var timingLogger = new TimingLogger();
                // Passing false leaves SDA unenforced; the right aid below passes true.
                var left = incus[ProgrammerCable.Left].CreateTransport(DetectedHearingAid.Wolverine, false);
                // The loggers are added before Exchange because SendData and ReceiveData only tell
                // the loggers that are in the list at call time.
                left.Loggers.Add(commandLogger);
                left.Loggers.Add(timingLogger);
                Exchange("Left aid", left, data);
                Console.WriteLine(commandLogger.StringRecordFull);
                Console.WriteLine($"Sending took {timingLogger.SendingTime}, receiving {timingLogger.ReceivingTime}");

                var right = incus[ProgrammerCable.Right].CreateTransport(DetectedHearingAid.Voyageur, true);
                Exchange("Right aid", right, data);

                var debug = incus[ProgrammerCable.Left].CreateTransport(EzairoI2cPortKind.ePxU);
                Exchange("Left debug port", debug, data);

                var detection = incus[ProgrammerCable.Right].CreateDetectionInterface();
                detection.WriteI2C(data);
                Console.WriteLine($"Detection interface on the right: wrote {Hex(data)}, read back {Hex(detection.ReadI2C(data.Length))}");

                // Transports are closed in the order debug, left, right, and the link state is
                // printed after each close.
                foreach (var transport in new[] { debug, left, right })
                {
                    transport.Close();
                    Console.WriteLine($"Closed an {transport.Protocol} transport; link open: {incus.IsOpen}");
                }
            }

            // Each of the two runs acquires and disposes a fresh AHPro3.
            for (var run = 0; run < 2; run++)
            {
                using (var ahpro3 = new AHPro3(adapter.AcquireDevice(BluetoothAdapterStandIn.Ahpro3Address)))
                {
                    Console.WriteLine($"AHPro3 firmware version: {ahpro3.GetFirmwareVersion()}");
                    Console.WriteLine($"AHPro3 firmware updated: {ahpro3.EnsureFirmwareUpgraded(progress)}");
                }
            }
        }

        /// <summary>
        /// Asks for as many bytes back as were sent.
        /// </summary>
        private static void Exchange(string name, DorravelTransport transport, byte[] data)
        {
            transport.SendData(data);
            Console.WriteLine($"{name} over {transport.Protocol}: sent {Hex(data)}, read back {Hex(transport.ReceiveData(data.Length))}");
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits joined by spaces, e.g. {0x01, 0xAB} gives "01
        /// AB"; an empty input gives an empty string.
        /// </summary>
        private static string Hex(IEnumerable<byte> bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2")));

        private sealed class ConsoleProgress : IProgress<(FirmwareStatus status, int percent)>
        {
            public void Report((FirmwareStatus status, int percent) value) => Console.WriteLine($"  {value.status} {value.percent}%");
        }
    }
}
