/*
 * I2C transport for one cable. Each read or write selects this side on the parent, has the
 * port-specific formatter wrap the bytes into an I2C read/write payload, and waits for the reply.
 * Reads return at most the requested count; writes expect no data back.
 */
using System.Collections.Generic;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed
{
    internal sealed class AhpI2CTransport : AhpTransport
    {
        private readonly I2cCommandFormatter formatter;

        private AhpI2CTransport(HearingAidPlatform platform, AhpBase parent, ProgrammerCable side, I2cCommandFormatter formatter)
            : base(parent, side)
        {
            Platform = platform;
            this.formatter = formatter;
        }

        /// <summary>
        /// The formatter is chosen from the port kind here; the constructor is private, so
        /// instances come only from this factory.
        /// </summary>
        public static AhpI2CTransport CreateTransport(HearingAidPlatform platform, AhpBase parent, ProgrammerCable side, EzairoI2cPortKind portKind)
        {
            return new AhpI2CTransport(platform, parent, side, I2cCommandFormatter.CreatePortFormatter(portKind));
        }

        public override CommsProtocol Protocol => CommsProtocol.I2C;

        public override HearingAidPlatform Platform { get; }

        protected override IEnumerable<byte> ReceiveDataImplementation(int numBytesToRead)
        {
            Parent.SetSide(Side);

            Parent.SendIncusCommand(AhpCommand.I2CReadWrite, formatter.CreateReadCommand(numBytesToRead));

            return Parent.ReceiveIncusResponse(AhpCommand.I2CReadWrite, numBytesToRead);
        }

        protected override void SendDataImplementation(IEnumerable<byte> dataToSend)
        {
            Parent.SetSide(Side);

            Parent.SendIncusCommand(AhpCommand.I2CReadWrite, formatter.CreateWriteCommand(dataToSend));

            Parent.ReceiveIncusResponse(AhpCommand.I2CReadWrite, 0);
        }

        /// <summary>
        /// Sends the single byte 0xA5 as an ordinary I2C write; AhpSide calls this before storing
        /// and opening an I2C transport.
        /// </summary>
        public void SetI2CMode()
        {
            SendData(new byte[] { 0xA5 });
        }
    }
}
