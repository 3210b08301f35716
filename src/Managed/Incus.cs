/*
 * Drives an Incus device through AhpBase, adding a battery-voltage query and a firmware provider
 * built from an embedded Intel HEX resource. TryGetBatteryVoltage sends CheckBattery, expects a
 * single response byte and scales it to volts. The provider reads all resource lines once at
 * construction and parses them into records on each enumeration. It packs record bytes into
 * 128-byte pages addressed from 0x1C00 up to 0x3800, and lazily reads the embedded version from
 * the last 4 bytes of the page at 0x3780.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DynamicHearing.Eulear.EulearApi;
using DORRAVEL.Comms.Managed;
using IntelHexFormatReader;
using IntelHexFormatReader.Model;

namespace DORRAVEL.Comms.Managed
{
    public partial class Incus : AhpBase
    {
        public const double IncusBatteryWarningThreshold_volts   = 1.2;
        public const double IncusBatteryCriticalThreshold_volts  = 1.1;
        public const double IncusBatteryNonsenseThreshold_volts  = 0.9;

        /// <summary>
        /// Constructing an Incus builds the provider, which reads the whole embedded hex resource
        /// at that point.
        /// </summary>
        public Incus(ICommsDevice device) : base(
            device,
            commandStartByte: 0x54,
            commandEndByte: 0x55, //I2C ID for Otoplan
            firmwareProvider: new IncusFirmwareProvider())
        {
        }

        public bool TryGetBatteryVoltage(out double result)
        {
            try
            {
                SendIncusCommand(AhpCommand.CheckBattery, new byte[0]);
                // Single throws unless exactly one byte comes back; that InvalidOperationException
                // is outside the catch filter and propagates to the caller.
                var response = ReceiveIncusResponse(AhpCommand.CheckBattery, 1);
                // For example, raw byte 128 gives 128 × 2.7 / 255 ≈ 1.355 volts.
                result = response.Single() * VoltageMultiplier;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is AhpException)
            {
                result = 0.0;
                return false;
            }
        }
        /// <summary>
        /// Equals 2.7 / 255, so raw bytes 0 to 255 map linearly onto 0 to 2.7 volts.
        /// </summary>
        const double VoltageMultiplier = 0.010588235294117648;

        internal class IncusFirmwareProvider : IAhpFirmwareProvider
        {
            const string FirmwareFile = "DORRAVEL.Comms.Managed.Firmware.incusComposite.hex";
            /// <summary>
            /// 0x1B80 + 0x1C00 = 0x3780, the start of the last 128-byte page below
            /// FirstInvalidAddress.
            /// </summary>
            public int FirmwareVersionPageAddress => FwVersionPageAddress + BaseAddress;

            const int PageSize = 128;
            const int BaseAddress = 0x1C00;
            const int FwVersionPageAddress = 0x1B80;
            const int FirstInvalidAddress = 0x3800;

            readonly IEnumerable<IntelHexRecord> allHexRecords;

            public IncusFirmwareProvider()
            {
                var lines = GetLinesFromFile(
                    streamProvider: () => typeof(IncusFirmwareProvider)
                      .GetTypeInfo()
                      .Assembly
                      .GetManifestResourceStream(FirmwareFile))
                    .ToList();

                // Select is deferred, so every enumeration of FirmwarePages parses the cached
                // lines again.
                allHexRecords = lines.Select(HexFileLineParser.ParseLine);
                // Lazy defers the version read until EmbeddedFirmwareVersion is first used, then
                // keeps the result.
                lazyEmbeddedFirmwareVersion = new Lazy<int>(ReadManifestFirmwareVersion);
            }

            public int EmbeddedFirmwareVersion => lazyEmbeddedFirmwareVersion.Value;
            readonly Lazy<int> lazyEmbeddedFirmwareVersion;

            protected int ReadManifestFirmwareVersion()
            {
                // First throws if no yielded page starts at 0x3780.
                var versionPageData = FirmwarePages
                .Where(arg => arg.Key == FirmwareVersionPageAddress)
                .First().Value;
                return ParseFirmwareVersion(versionPageData);
            }

            public int ParseFirmwareVersion(IEnumerable<byte> versionPageData)
            {
                int LittleEndianBytesToInteger(IEnumerable<byte> bytes)
                        => Enumerable.Reverse(bytes).Aggregate(0, (prev, cur) => (prev << 8) | cur);

                const int devEmbeddedFirmwareVersionId = 0x7250746E;
                const int devEmbeddedFirmwareVersion = 10;

                // Bytes 124 to 127 are reversed and shifted in one at a time, so 0A 00 00 00
                // yields 10.
                var firmwareVersionInteger = LittleEndianBytesToInteger(versionPageData.Skip(124).Take(4));
                // A fixed marker value in that slot is reported as version 10 instead of its raw
                // number.
                if (firmwareVersionInteger == devEmbeddedFirmwareVersionId)
                {
                    return devEmbeddedFirmwareVersion;
                }

                return firmwareVersionInteger;
            }

            public IEnumerable<KeyValuePair<int, byte[]>> FirmwarePages
            {
                get
                {
                    var currentPage = new List<byte>(PageSize);
                    var pageStartAddress = BaseAddress;
                    foreach (var hexRecord in allHexRecords)
                    {
                        // Checked before adding the next record, so the loop stops once the page
                        // at 0x3780 has been yielded.
                        if (pageStartAddress >= FirstInvalidAddress)
                        {
                            break;
                        }

                        currentPage.AddRange(hexRecord.Bytes);
                        // A page is yielded only when its byte count equals exactly PageSize; any
                        // bytes left after the last full page are dropped.
                        if (currentPage.Count() == PageSize)
                        {
                            var pageToSend = currentPage.ToArray();
                            var kv = new KeyValuePair<int, byte[]>(pageStartAddress, pageToSend);
                            currentPage.Clear();
                            // Each yielded page moves the start address on by 128.
                            pageStartAddress += pageToSend.Length;
                            yield return kv;
                        }
                    }
                }
            }

            public IEnumerable<Tuple<AhpCommand, byte[], int?>> DeviceRestartCommands
            {
                get
                {
                    return new Tuple<AhpCommand, byte[], int?>[]
                    {
                        Tuple.Create(AhpCommand.UndocumentedEndUpdate1, (byte[])null, (int?)0),
                        Tuple.Create(AhpCommand.UndocumentedEndUpdate2, new byte[2], (int?)null)
                    };
                }
            }

            //Reading lines is distinct from reading HEX file lines
            internal static IEnumerable<string> GetLinesFromFile(Func<Stream> streamProvider)
            {
                // The using blocks dispose the stream when enumeration ends; the constructor's
                // ToList runs it to the end.
                using (var stream = streamProvider())
                using (var streamReader = new StreamReader(stream))
                {
                    string fileLine;
                    while ((fileLine = streamReader.ReadLine()) != null)
                    {
                        yield return fileLine;
                    }
                }
            }
        }
    }
}
