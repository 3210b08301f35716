/*
 * Exposes one programmer cable as a connection point: it detects attached hardware, builds
 * detection interfaces and creates transports that all go through the shared parent. It keeps the
 * transport created for a detected hearing aid, choosing I2C or three-wire from the detected
 * platform. It refuses a second one while that transport is open.
 */
using System;
using System.Linq;
using DORRAVEL.Comms.AutoDetect;
using DORRAVEL.Comms.Managed;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed
{
    internal class AhpSide : ConnectionPoint
    {
        internal AhpSide(AhpBase parent, ProgrammerCable side)
        {
            Parent = parent;
            Side = side;
        }

        public ProgrammerCable Side { get; }

        private AhpBase Parent { get; }

        public override bool SupportsHardwareDetection => true;

        public override bool IsHardwareDetected()
        {
            // The cable is selected first because detection is answered for whichever side the
            // programmer currently has active.
            Parent.SetSide(Side);

            Parent.SendIncusCommand(AhpCommand.DetectHardware, new byte[0]);

            var response = Parent.ReceiveIncusResponse(AhpCommand.DetectHardware, 1).Single();

            // A 0 reply maps to false and a 1 reply to true; any other value throws.
            switch (response)
            {
                case 0x00: // Not connected
                    return false;

                case 0x01: // Connected
                    return true;

                default:
                    throw new InvalidOperationException($"Unexpected response {response} to hardware-detect");
            }
        }

        public override bool SupportsDebugTransport => true;

        /// <summary>
        /// A debug I2C transport on the chosen port is opened but not stored in Transport, so the
        /// open-transport check below does not see it.
        /// </summary>
        public override DorravelTransport CreateTransport(EzairoI2cPortKind i2cPort)
        {
            var i2cTransport = AhpI2CTransport.CreateTransport(HearingAidPlatform.Unknown, Parent, Side, i2cPort);

            i2cTransport.Open();

            return i2cTransport;
        }

        public AhpTransport Transport { get; private set; }

        /// <summary>
        /// Creates a channel for communicating with the hearing aids
        /// </summary>
        /// <returns>
        /// An instance of the correct type of class to communicate with the HAs
        /// </returns>
        public override IDetectionInterface CreateDetectionInterface()
        {
            return new AhpDetector(Side, Parent);
        }

        public override DorravelTransport CreateTransport(DetectedHearingAid platform, bool enforceSda)
        {
            // Only an open transport blocks this call; a closed one is simply replaced.
            if (Transport?.IsOpen == true)
            {
                throw new InvalidOperationException($"A transport has already been created for the {Side} side");
            }

            var hearingAidType = HearingAidDetector.GetPlatformAndProtocol(platform, enforceSda);

            if (hearingAidType.Item2 == CommsProtocol.I2C)
            {
                var localTransport = AhpI2CTransport.CreateTransport(hearingAidType.Item1, Parent, Side, EzairoI2cPortKind.ePxU);

                // The mode byte is sent before the transport is stored and opened.
                localTransport.SetI2CMode();

                Transport = localTransport;
            }
            else
            {
                Transport = new AhpSdaTransport(hearingAidType.Item1, Parent, Side);
            }

            Transport.Open();

            return Transport;
        }
    }
}
