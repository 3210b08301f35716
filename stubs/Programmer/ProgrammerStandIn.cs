// Stand-in for the programmer hardware, an Incus or an AHPro3, at the other end of the Bluetooth link.
// It answers each command frame that it is sent from the flash and the hearing-aid memories it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed.StandIns
{
    /// <summary>
    /// Buffers the bytes sent to it until a whole command frame has arrived, answering each frame
    /// in order. A frame is a 4-byte header with the little-endian payload length at bytes 2–3,
    /// then the payload and, after a non-empty payload, one more byte. Answers queue in Replies as
    /// start byte, command, return code, two-byte length, data and, after non-empty data, the end
    /// byte. Flash commands act on 128-byte pages at the payload's address. I2C and three-wire
    /// transfers use the memory of the side last set by SetSide, reads are zero-padded to the count
    /// asked, and a side without an aid answers Timeout.
    /// </summary>
    public class ProgrammerStandIn : CommsDevice
    {
        private const int CommandHeaderLength = 4;

        private const int PageSize = 128;

        private const int TransferHeaderLength = 5;

        private const int SdaPeriodMicroseconds = 250;

        private readonly byte CommandStartByte;

        private readonly byte CommandEndByte;

        private readonly Dictionary<ProgrammerCable, byte[]> AidMemories;

        private readonly List<byte> Commands = new List<byte>();

        protected readonly List<byte> Replies = new List<byte>();

        private ProgrammerCable Side;

        private bool isConnected;

        public ProgrammerStandIn(string address, byte commandStartByte, byte commandEndByte, params ProgrammerCable[] sidesWithAid)
        {
            Address = address;
            CommandStartByte = commandStartByte;
            CommandEndByte = commandEndByte;
            AidMemories = sidesWithAid.ToDictionary(side => side, side => new byte[0]);
        }

        public byte[] Flash { get; } = Enumerable.Repeat((byte)0xFF, 0x4000).ToArray();

        /// <summary>
        /// The raw battery reading; volts = raw × 0.0105882…
        /// </summary>
        public byte BatteryLevel { get; set; } = 118;

        public override string Address { get; }

        public override bool IsConnected => isConnected;

        protected internal void Connect()
        {
            isConnected = true;
        }

        public override void Close()
        {
            isConnected = false;
        }

        protected override bool IsDataAvailable() => Replies.Count > 0;

        protected override int ReadIncomingData(byte[] buffer, int offset, int length)
        {
            var count = Math.Min(length, Replies.Count);
            Replies.CopyTo(0, buffer, offset, count);
            Replies.RemoveRange(0, count);
            return count;
        }

        protected override void EnsureStreamsAreEmpty()
        {
            Replies.Clear();
        }

        protected override void SendOutgoingData(byte[] data)
        {
            Commands.AddRange(data);

            while (Commands.Count >= CommandHeaderLength)
            {
                var payloadLength = LittleEndian(Commands, 2);
                var frameLength = CommandHeaderLength + payloadLength + (payloadLength > 0 ? 1 : 0);

                if (Commands.Count < frameLength)
                {
                    return;
                }

                var command = (AhpCommand)Commands[1];
                var payload = Commands.Skip(CommandHeaderLength).Take(payloadLength).ToArray();
                Commands.RemoveRange(0, frameLength);

                Answer(command, payload);
            }
        }

        private void Answer(AhpCommand command, byte[] payload)
        {
            switch (command)
            {
                case AhpCommand.SetSide:
                    Side = (ProgrammerCable)payload[0];
                    Reply(command);
                    break;

                case AhpCommand.DetectHardware:
                    Reply(command, AhpReturnCode.Ok, (byte)(AidMemories.ContainsKey(Side) ? 1 : 0));
                    break;

                case AhpCommand.CheckBattery:
                    Reply(command, AhpReturnCode.Ok, BatteryLevel);
                    break;

                case AhpCommand.FlashRead:
                    Reply(command, AhpReturnCode.Ok, Flash.Skip(LittleEndian(payload, 0)).Take(PageSize).ToArray());
                    break;

                case AhpCommand.FlashErase:
                    Array.Copy(Enumerable.Repeat((byte)0xFF, PageSize).ToArray(), 0, Flash, LittleEndian(payload, 0), PageSize);
                    Reply(command);
                    break;

                case AhpCommand.FlashWrite:
                    Array.Copy(payload, 2, Flash, LittleEndian(payload, 0), PageSize);
                    Reply(command);
                    break;

                case AhpCommand.Update:
                case AhpCommand.StartAhpro3:
                case AhpCommand.UndocumentedEndUpdate1:
                    Reply(command);
                    break;

                case AhpCommand.UndocumentedEndUpdate2:
                    break;

                case AhpCommand.I2CReadWrite:
                    // address (odd to read), read count, send count, data
                    var sent = payload.Skip(TransferHeaderLength).Take(LittleEndian(payload, 3)).ToArray();
                    AnswerAid(command, LittleEndian(payload, 1), (payload[0] & 0x01) == 0, sent);
                    break;

                case AhpCommand.ThreeWireReadWrite:
                    // sent bits, 0x18, wanted bits, data
                    var carried = payload.Skip(TransferHeaderLength).ToArray();
                    var wanted = LittleEndian(payload, 3) / 8;
                    AnswerAid(command, wanted, wanted <= carried.Length, carried);
                    break;

                case AhpCommand.ThreeWireGetTiming:
                    var period = AhpBase.TwiddleInt(SdaPeriodMicroseconds);
                    Reply(command, AhpReturnCode.Ok, period.Item1, period.Item2);
                    break;

                default:
                    Reply(command, AhpReturnCode.TaskFailed);
                    break;
            }
        }

        private void AnswerAid(AhpCommand command, int readCount, bool isWrite, byte[] data)
        {
            if (!AidMemories.ContainsKey(Side))
            {
                Reply(command, AhpReturnCode.Timeout);
                return;
            }

            if (isWrite)
            {
                AidMemories[Side] = data;
            }

            Reply(command, AhpReturnCode.Ok, AidMemories[Side].Concat(new byte[readCount]).Take(readCount).ToArray());
        }

        private void Reply(AhpCommand command, AhpReturnCode returnCode = AhpReturnCode.Ok, params byte[] data)
        {
            var length = AhpBase.TwiddleInt(data.Length);

            Replies.AddRange(new[] { CommandStartByte, (byte)command, (byte)returnCode, length.Item1, length.Item2 });
            Replies.AddRange(data);

            if (data.Length > 0)
            {
                Replies.Add(CommandEndByte);
            }
        }

        private static int LittleEndian(IList<byte> bytes, int index)
            => AhpBase.UntwiddleBytes(Tuple.Create(bytes[index], bytes[index + 1]));
    }
}
