/*
 * Drives a programmer over an ICommsDevice using framed requests and responses. A request is the
 * start byte, command, two-byte little-endian length, payload and, only when a payload exists, the
 * end byte. A response is a five-byte header (start byte, command, return code, length) followed
 * by that many data bytes plus the end byte. One AhpSide per ProgrammerCable value shares this
 * connection, and SetSide switches cables only when needed. Firmware upgrade compares flash and
 * embedded versions, rewrites and verifies pages, then always sends restart commands and closes
 * the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed
{
    public class AhpBase : IDisposable
    {
        /// <summary>
        /// Last cable selected on the programmer. It stays null until the first SetSide, so the
        /// first call always sends the switch command.
        /// </summary>
        private ProgrammerCable? CurrentSide;

        private readonly byte AhpCommandStartByte;

        private readonly byte AhpCommandEndByte;

        /// <summary>
        /// Header layout: start byte, echoed command, return code, length low byte, length high
        /// byte.
        /// </summary>
        private const int ExpectedProgrammerResponseHeaderLength = 5;

        private readonly IAhpFirmwareProvider FirmwareProvider;

        /// <param name="bluetoothDevice">
        /// Communication handle for the programmer device.
        /// </param>
        /// <exception cref="ArgumentException">
        /// <para>
        /// If <paramref name="bluetoothDevice"/> is null
        /// </para>
        /// <para>
        /// If <paramref name="bluetoothDevice"/> is not connected
        /// </para>
        /// </exception>
        private protected AhpBase(ICommsDevice bluetoothDevice, byte commandStartByte, byte commandEndByte, IAhpFirmwareProvider firmwareProvider)
        {
            if (bluetoothDevice == null || !bluetoothDevice.IsConnected)
            {
                throw new ArgumentException("Incus must be instantiated with a valid, connected instance of IBluetoothDevice");
            }

            CommsDevice = bluetoothDevice;

            // One side object per enum value, each holding this instance so its transports route
            // through SetSide and the framing methods below.
            Sides = Enum.GetValues(typeof(ProgrammerCable)).Cast<ProgrammerCable>()
                .ToDictionary(e => e, e => new AhpSide(this, e));

            AhpCommandStartByte = commandStartByte;
            AhpCommandEndByte = commandEndByte;

            FirmwareProvider = firmwareProvider;
        }

        public bool IsOpen => CommsDevice.IsConnected;

        /// <summary>
        /// Called by a transport as it closes; the shared device stays open while any side's
        /// transport is still open.
        /// </summary>
        internal void OnTransportClosed()
        {
            if (Sides.Values.Any(side => side.Transport?.IsOpen == true))
            {
                // Another side is still open, so don't close the device itself
                return;
            }

            CommsDevice.Close();
        }

        private ICommsDevice CommsDevice { get; }

        public CommsDeviceMode DeviceMode
        {
            get => CommsDevice.DeviceMode;
            set => CommsDevice.DeviceMode = value;
        }

        internal IReadOnlyDictionary<ProgrammerCable, AhpSide> Sides { get; }

        public ConnectionPoint this[ProgrammerCable key] => Sides[key];

        internal void SetSide(ProgrammerCable side)
        {
            // A repeat selection is skipped to save a round trip.
            if (side == CurrentSide)
            {
                return;
            }

            SendIncusCommand(AhpCommand.SetSide, new byte[] { (byte)side });

            ReceiveIncusResponse(AhpCommand.SetSide, 0);

            // Recorded only after the response succeeds, so a failed switch is attempted again on
            // the next call.
            CurrentSide = side;

            // Only the newly selected side's transport is notified; the three-wire transport
            // re-reads its timing here.
            Sides[side].Transport?.OnSideChange();
        }

        internal void SendIncusCommand(AhpCommand command, byte[] payload)
        {
            // The length travels in two bytes, so 65535 is the largest payload that can be
            // described.
            if (payload != null && payload.Length > 0xFFFF)
            {
                throw new ArgumentException("Payload was over 65535 (0xFFFF) bytes in length");
            }

            IEnumerable<byte> toSend;

            if (payload != null && payload.Length > 0)
            {
                // Example: a two-byte payload 3F 80 with start byte D0 and end byte D1 is framed
                // as D0, command, 02, 00, 3F, 80, D1.
                var twiddledCount = TwiddleInt(payload.Length);
                toSend = new[] { AhpCommandStartByte, (byte)command, twiddledCount.Item1, twiddledCount.Item2 }
                    .Concat(payload)
                    .Concat(new[] { AhpCommandEndByte });
            }
            else
            {
                // A null or empty payload sends only the four header bytes with a zero length and
                // no end byte.
                toSend = new[] { AhpCommandStartByte, (byte)command, (byte)0x00, (byte)0x00 };
            }

            CommsDevice.SendData(toSend);
        }

        /// <summary>
        /// Reads the header first to learn the data length, checks it against the command sent,
        /// then reads the data and terminator. It returns only the first expectedResponseLength
        /// bytes, so callers asking for 0 get an empty sequence.
        /// </summary>
        internal IEnumerable<byte> ReceiveIncusResponse(AhpCommand expectedCommand, int expectedResponseLength)
        {
            // Receive the preamble to determine result code and response length
            var preamble = CommsDevice.ReceiveData(ExpectedProgrammerResponseHeaderLength).ToArray();

            if (preamble.Length < ExpectedProgrammerResponseHeaderLength)
            {
                throw new TransportException("Did not receive a complete Incus response preamble");
            }

            if (preamble[0] != AhpCommandStartByte)
            {
                throw new TransportException("The received bytes do not have the Incus command identifier 0x54");
            }

            if (preamble[1] != (byte)expectedCommand)
            {
                throw new TransportException("The received response does not match the command issued");
            }

            // A non-Ok return code throws before any data bytes are read.
            ThrowIfError((AhpReturnCode)preamble[2], expectedCommand, isWrite: false);

            var lengthOfDataToRead = UntwiddleBytes(new Tuple<byte, byte>(preamble[3], preamble[4]));

            // More data than requested is accepted; the extra bytes are still read off the device
            // so the stream stays aligned, and Take drops them below.
            if (lengthOfDataToRead < expectedResponseLength)
            {
                throw new TransportException("The length of the received bytes is less than the expected length");
            }

            // Attempt to read terminating byte where payload length > 0
            int lengthWithTerminator = lengthOfDataToRead;

            // A zero-length response carries no terminator, matching requests with empty payloads.
            // Example: a length of 128 reads 129 bytes.
            lengthWithTerminator += (lengthWithTerminator > 0 ? 1 : 0);

            var data = CommsDevice.ReceiveData(lengthWithTerminator);

            if (lengthOfDataToRead > 0 && data.Last() != AhpCommandEndByte)
            {
                throw new TransportException("The received response did not end in the Incus termination byte 0x55");
            }

            return data.Take(expectedResponseLength);
        }

        /// <summary>
        /// Splits a value into its low byte and high byte. Example: 0x3f80 gives (0x80, 0x3f), and
        /// UntwiddleBytes rebuilds 0x80 + 0x3f * 256 = 0x3f80.
        /// </summary>
        internal static Tuple<byte, byte> TwiddleInt(int intToTwiddle)
        {
            return new Tuple<byte, byte>((byte)(intToTwiddle & 0xFF), (byte)(intToTwiddle / 0x0100));
        }

        internal static int UntwiddleBytes(Tuple<byte, byte> twiddledBytes)
        {
            return twiddledBytes.Item1 + (twiddledBytes.Item2 * 0x0100);
        }

        /// <summary>
        /// Ok returns normally, Timeout becomes a disconnection exception, and every other code
        /// becomes an AhpException that carries the code.
        /// </summary>
        private static void ThrowIfError(AhpReturnCode resultCode, AhpCommand currentCommand, bool isWrite)
        {
            switch (resultCode)
            {
                case AhpReturnCode.Ok:
                    return;

                case AhpReturnCode.Timeout:
                    throw new HearingAidDisconnectionException();

                default:
                    throw new AhpException(
                        resultCode,
                        $"Incus returned {resultCode} while {(isWrite ? "writing" : "reading")} {currentCommand}");
            }
        }

        /// <summary>
        /// Only the firmware provider is disposed here; the comms device is not closed by this
        /// method.
        /// </summary>
        public void Dispose()
        {
            (FirmwareProvider as IDisposable)?.Dispose();
        }

        /// <summary>
        /// The address is the TwiddleInt pair, low byte first; a read returns one 128-byte page.
        /// </summary>
        private IEnumerable<byte> ReadAtAddress(byte addressByte1, byte addressByte2)
        {
            SendIncusCommand(AhpCommand.FlashRead, new[] { addressByte1, addressByte2 });
            return ReceiveIncusResponse(AhpCommand.FlashRead, 128);
        }

        private void EraseFirmwarePage(byte addressByte1, byte addressByte2)
        {
            SendIncusCommand(AhpCommand.FlashErase, new[] { addressByte1, addressByte2 });
            ReceiveIncusResponse(AhpCommand.FlashErase, 0);
        }

        private void WriteFirmwarePage(byte addressByte1, byte addressByte2, byte[] data)
        {
            // 0x80 is 128, the same page size the provider splits the image into.
            if (data.Length != 0x80)
            {
                throw new ArgumentException("Length of data to write does not match the size of a page (0x80)");
            }

            SendIncusCommand(
                AhpCommand.FlashWrite,
                (new byte[] { addressByte1, addressByte2 }).Concat(data).ToArray());

            ReceiveIncusResponse(AhpCommand.FlashWrite, 0);
        }

        /// <summary>
        /// Gets the current firmware version
        /// </summary>
        public int GetFirmwareVersion()
        {
            return GetFirmwareVersion(FirmwareProvider);
        }

        private int GetFirmwareVersion(IAhpFirmwareProvider provider)
        {
            // The device's version page is parsed by the same provider method as the embedded
            // image, so the two numbers compare directly.
            var versionAddress = TwiddleInt(provider.FirmwareVersionPageAddress);

            return provider.ParseFirmwareVersion(ReadAtAddress(versionAddress.Item1, versionAddress.Item2));
        }

        public bool EnsureFirmwareUpgraded(IProgress<(FirmwareStatus status, int percent)> progress)
        {
            return EnsureFirmwareUpgraded(FirmwareProvider, progress);
        }

        /// <summary>
        /// Returns true after a full write and verify, and false when the device version is already
        /// at least the embedded one.
        /// </summary>
        private bool EnsureFirmwareUpgraded(IAhpFirmwareProvider provider, IProgress<(FirmwareStatus status, int percent)> progress)
        {
            void EraseAndWrite(KeyValuePair<int, byte[]> page)
            {
                var address = TwiddleInt(page.Key);
                EraseFirmwarePage(address.Item1, address.Item2);
                WriteFirmwarePage(address.Item1, address.Item2, page.Value);
            }

            bool Check(KeyValuePair<int, byte[]> page)
            {
                var address = TwiddleInt(page.Key);

                var verify = ReadAtAddress(address.Item1, address.Item2);

                return page.Value.SequenceEqual(verify);
            }

            // Only an older device is updated; an equal or newer one reports UpdateNotRequired
            // with 100 percent.
            if (GetFirmwareVersion(provider) < provider.EmbeddedFirmwareVersion)
            {
                progress.Report((FirmwareStatus.WritingFirmware, 0));
                // Start Firmware Update mode

                SendIncusCommand(AhpCommand.Update, null);

                // The update-mode command must succeed before any page is erased.
                ReceiveIncusResponse(AhpCommand.Update, 0);
                try
                {
                    // Count enumerates the provider's pages once just to scale progress; the two
                    // loops below enumerate them again.
                    var count = provider.FirmwarePages.Count();
                    var current = 0;

                    foreach (var page in provider.FirmwarePages)
                    {
                        current++;
                        // Example: page 3 of 128 gives (int)(3 / 128.0 * 100) = 2 percent, and the
                        // last page gives 100.
                        var percent = (int)(current / (double)count * 100);

                        EraseAndWrite(page);

                        progress.Report((FirmwareStatus.WritingFirmware, percent));
                    }

                    //verify
                    current = 0;
                    foreach(var page in provider.FirmwarePages)
                    {
                        current++;
                        var percent = (int)(current / (double)count * 100);

                        // A page that reads back differently gets one more erase and write. A
                        // second mismatch reports UpdateFailed and throws with the page's byte
                        // offset.
                        if (!Check(page))
                        {
                            EraseAndWrite(page);

                            if(!Check(page))
                            {
                                progress.Report((FirmwareStatus.UpdateFailed, percent));

                                throw new System.IO.IOException(
                                    $"Could not write the firmware to address 0x{page.Key:x4}");
                            }
                        }

                        progress.Report((FirmwareStatus.VerifyngFirmware, percent));
                    }

                    progress.Report((FirmwareStatus.Updated, 100));

                    return true;
                }
                finally
                {
                    //Restart device.
                    foreach (var restartCommand in provider.DeviceRestartCommands)
                    {
                        // This block runs even when writing or verifying throws, so the restart
                        // commands are sent after any started update. A null Item3 sends the
                        // command without reading a reply.
                        SendIncusCommand(restartCommand.Item1, restartCommand.Item2);

                        if(restartCommand.Item3.HasValue)
                        {
                            ReceiveIncusResponse(restartCommand.Item1, restartCommand.Item3.Value);
                        }
                    }

                    // The device is closed here whatever transports are open, unlike
                    // OnTransportClosed.
                    CommsDevice.Close();
                }
            }

            progress.Report((FirmwareStatus.UpdateNotRequired, 100));

            return false;
        }
    }
}
