using DORRAVEL.Comms.AutoDetect;

namespace DORRAVEL.Comms.Managed
{
    /// <summary>
    /// One side (cable) of a programmer, to which a hearing aid may be connected
    /// </summary>
    public abstract class ConnectionPoint
    {
        public abstract bool SupportsHardwareDetection { get; }

        public abstract bool IsHardwareDetected();

        public abstract bool SupportsDebugTransport { get; }

        public abstract DorravelTransport CreateTransport(EzairoI2cPortKind i2cPort);

        public abstract IDetectionInterface CreateDetectionInterface();

        public abstract DorravelTransport CreateTransport(DetectedHearingAid platform, bool enforceSda);
    }
}
