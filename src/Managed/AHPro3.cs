/*
 * Binds the shared programmer protocol to one device variant. The constructor passes the base
 * class 0xD0 as the frame start byte, 0xD1 as the end byte, and a firmware provider. The provider
 * opens an embedded firmware image stream once, splits it into 128-byte pages and hands them out
 * lazily, seeking the single stream to each page's offset. The embedded version is read on first
 * request from the last four bytes of the page at 0x3f80, then cached. Disposing the provider
 * closes the stream, after which page reads and any uncached version read throw.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using IntelHexFormatReader.Model;

namespace DORRAVEL.Comms.Managed
{
    public class AHPro3 : AhpBase
    {
        public AHPro3(ICommsDevice device)
            : base(device, 0xD0, 0xD1, new AHPro3FirmwareProvider())
        {


        }

        internal class AHPro3FirmwareProvider : IAhpFirmwareProvider, IDisposable
        {
            private const string FirmwareFile = "DORRAVEL.Comms.Managed.Firmware.ahpro3-firmware.bin";

            private const int StartBaseAddress = 0x0000;

            private const int PageSize = 128;

            private const int FwVersionPageAddress = 0x3f80;

            private readonly Stream FirmwareResourceStream;

            private readonly int PageCount;

            /// <summary>
            /// A single restart step: the start command is sent with no payload, and then a
            /// response is read that expects zero data bytes, which is the 0 in the third item.
            /// </summary>
            public IEnumerable<Tuple<AhpCommand, byte[], int?>> DeviceRestartCommands { get; } =
                new[]
                {
                    Tuple.Create(AhpCommand.StartAhpro3, (byte[])null, (int?)0)
                };

            public AHPro3FirmwareProvider()
            {
                FirmwareResourceStream = typeof(AHPro3FirmwareProvider).GetTypeInfo().Assembly.GetManifestResourceStream(FirmwareFile);
                
                // GetManifestResourceStream returns null when no resource has this name, so a
                // missing embedded image fails here rather than on first page read.
                if(FirmwareResourceStream == null)
                {
                    throw new ArgumentException($"Firmware resource {FirmwareFile} is not available", nameof(FirmwareFile));
                }

                // Example: a 16384-byte image gives 128 pages, while a 16400-byte image leaves 16
                // bytes over and is rejected just below.
                PageCount = (int)(FirmwareResourceStream.Length / PageSize);

                if(FirmwareResourceStream.Length % PageSize != 0)
                {
                    throw new InvalidOperationException($"Firmware resource {FirmwareFile} contains a non-integral number of pages");
                }

                // Deferred so the version page is only read from the stream when
                // EmbeddedFirmwareVersion is first used; Lazy caches the parsed number afterwards.
                lazyEmbeddedFirmwareVersion = new Lazy<int>(ReadManifestFirmwareVersion);
            }

            private readonly Lazy<int> lazyEmbeddedFirmwareVersion;

            public int EmbeddedFirmwareVersion => lazyEmbeddedFirmwareVersion.Value;

            /// <summary>
            /// Pages are keyed by byte offset (0, 128, 256, ...) and re-read from the shared stream
            /// on every enumeration. This lets the upgrade enumerate the sequence separately to
            /// count, write and verify; the disposed check runs as each page is produced.
            /// </summary>
            public IEnumerable<KeyValuePair<int, byte[]>> FirmwarePages =>
                Enumerable.Range(0, PageCount).Select(i => i * PageSize).Select(offset =>
                {
                    if(isDiposed)
                    {
                        throw new ObjectDisposedException(nameof(IAhpFirmwareProvider));
                    }

                    var data = new byte[PageSize];

                    FirmwareResourceStream.Position = offset;

                    FirmwareResourceStream.Read(data, 0, PageSize);

                    return new KeyValuePair<int, byte[]>(offset, data);
                });

            public int FirmwareVersionPageAddress => FwVersionPageAddress;

            private bool isDiposed;

            public void Dispose()
            {
                isDiposed = true;

                FirmwareResourceStream?.Dispose();
            }

            protected int ReadManifestFirmwareVersion()
            {
                if(isDiposed)
                {
                    throw new ObjectDisposedException(nameof(IAhpFirmwareProvider));
                }

                var data = new byte[PageSize];

                FirmwareResourceStream.Position = FirmwareVersionPageAddress;

                FirmwareResourceStream.Read(data, 0, PageSize);

                return ParseFirmwareVersion(data);
            }

            public int ParseFirmwareVersion(IEnumerable<byte> versionPageData)
            {
                int LittleEndianBytesToInteger(IEnumerable<byte> bytes)
                {
                    // Bytes 124 to 127 of the page hold the version in little-endian order, so
                    // Reverse puts the high byte first and Aggregate shifts each earlier byte up
                    // by eight bits. Example: bytes 03 02 01 00 reverse to 00 01 02 03 and give
                    // 0x00010203.
                    return bytes.Reverse().Aggregate(0, (prev, cur) => (prev << 8) | cur);
                }
                return LittleEndianBytesToInteger(versionPageData.Skip(124).Take(4));
            }
        }
    }
}
