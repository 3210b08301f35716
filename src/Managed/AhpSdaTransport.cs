/*
 * Three-wire transport for one cable. Reads and writes both send a read/write command whose
 * payload gives the bit count sent, a fixed preamble bit count of 0x18 and the bit count to read
 * back, followed by the bytes themselves. The read preamble depends on the platform given at
 * construction, and the constructor throws for any platform other than the two listed. After each
 * side switch the parent calls OnSideChange, which fetches the programmer's timing period and
 * stores a derived rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed
{
    internal sealed class AhpSdaTransport : AhpTransport
    {
        private readonly IList<byte> ReadCommandPreamble;

        private const int ExpectedPreambleBitCount = 0x18;

        public AhpSdaTransport(HearingAidPlatform platform, AhpBase parent, ProgrammerCable side)
            : base(parent, side)
        {
            Platform = platform;

            switch (platform)
            {
                case HearingAidPlatform.Wolverine:
                    ReadCommandPreamble = new byte[] { 0x80, 0x00, 0x0B };
                    break;

                case HearingAidPlatform.Voyageur:
                    ReadCommandPreamble = new byte[] { 0xA0, 0x00, 0x0B };
                    break;

                default:
                    throw new InvalidOperationException($"SDA commands are not supported on the {platform} platform; only Wolverine and Voyageur are supported");
            }
        }

        public override CommsProtocol Protocol => CommsProtocol.SDA;

        public override HearingAidPlatform Platform { get; }

        internal override void OnSideChange()
        {
            base.OnSideChange();

            Parent.SendIncusCommand(AhpCommand.ThreeWireGetTiming, new byte[0]);

            var timingResponse = Parent.ReceiveIncusResponse(AhpCommand.ThreeWireGetTiming, 2);

            // The two response bytes are the period's low byte and then its high byte.
            var periodMicrosecond = AhpBase.UntwiddleBytes(new Tuple<byte, byte>(timingResponse.First(), timingResponse.Last()));

            // Example: a period value of 250 gives 4,000,000 / 250 = 16000.
            SdaTiming = (1000d * 1000 * 4) / periodMicrosecond;
        }

        public double SdaTiming { get; private set; }

        internal IEnumerable<byte> ReceiveDataWithPreamble(IList<byte> readCommandPreamble, int numBytesToRead)
        {
            Parent.SetSide(Side);

            Parent.SendIncusCommand(
                AhpCommand.ThreeWireReadWrite,
                CreateThreeWireWritePayload(readCommandPreamble, numBytesToRead));

            return Parent.ReceiveIncusResponse(AhpCommand.ThreeWireReadWrite, numBytesToRead);
        }

        protected override IEnumerable<byte> ReceiveDataImplementation(int numBytesToRead)
        {
            // Three bytes more than asked for are requested, so the returned sequence holds
            // numBytesToRead + 3 bytes.
            return ReceiveDataWithPreamble(ReadCommandPreamble, numBytesToRead + 3);
        }

        protected override void SendDataImplementation(IEnumerable<byte> dataToSend)
        {
            Parent.SetSide(Side);

            var payload = dataToSend.ToList();
            Parent.SendIncusCommand(
                AhpCommand.ThreeWireReadWrite,
                CreateThreeWireWritePayload(payload, payload.Count));

            // The reply must carry at least as many bytes as were sent; they are read and
            // discarded.
            Parent.ReceiveIncusResponse(AhpCommand.ThreeWireReadWrite, payload.Count);
        }

        private byte[] CreateThreeWireWritePayload(IList<byte> actualPayload, int dataLengthToRequest)
        {
            // Example: a 3-byte preamble reading 10 bytes gives 24 bits (18 00) and 80 bits (50
            // 00), so the payload is 18 00 18 50 00 followed by the three preamble bytes.
            var actualPayloadLengthBits = AhpBase.TwiddleInt(actualPayload.Count * 0x8);
            var requiredPayloadLengthBits = AhpBase.TwiddleInt(dataLengthToRequest * 0x8);

            return new byte[]
            {
                actualPayloadLengthBits.Item1,
                actualPayloadLengthBits.Item2,
                ExpectedPreambleBitCount,
                requiredPayloadLengthBits.Item1,
                requiredPayloadLengthBits.Item2 }
            .Concat(actualPayload).ToArray();
        }
    }
}
