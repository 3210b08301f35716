/*
 * Adapts one programmer cable to the detection interface. It holds a three-wire transport and an
 * I2C transport for that side and forwards raw reads and writes to them.
 */
using System.Linq;
using DORRAVEL.Comms.AutoDetect;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed
{
    internal class AhpDetector : IDetectionInterface
    {
        private readonly AhpSdaTransport SdaTransport;

        private readonly AhpI2CTransport I2CTransport;

        internal AhpDetector(ProgrammerCable side, AhpBase parent)
        {
            SdaTransport = new AhpSdaTransport(HearingAidPlatform.Wolverine, parent, side);
            I2CTransport = AhpI2CTransport.CreateTransport(HearingAidPlatform.Unknown, parent, side, EzairoI2cPortKind.ePxU);
        }
        public void PrepareForDetection()
        {
        }

        public byte[] ReadI2C(int numBytesToRead)
        {
            return I2CTransport.ReceiveData(numBytesToRead).ToArray();
        }

        public byte[] ReadSDA(byte[] preambleToSend, int numBytesToRead)
        {
            return SdaTransport.ReceiveDataWithPreamble(preambleToSend, numBytesToRead).ToArray();
        }

        /// <summary>
        /// Asks the programmer for the three-wire clock period again and updates the transport's
        /// SdaTiming; no side switch is sent by this call.
        /// </summary>
        public void TimingSDA()
        {
            SdaTransport.OnSideChange();
        }

        public void WriteI2C(byte[] bytesToWrite)
        {
            I2CTransport.SendData(bytesToWrite);
        }

        public byte[] WriteSDA(byte[] dataToWrite)
        {
            SdaTransport.SendData(dataToWrite);
            // The reply to the write is consumed inside the transport, and the caller receives a
            // fresh three-byte array of zeros rather than device data.
            return new byte[3];
        }
    }
}
