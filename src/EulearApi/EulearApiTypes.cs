/*
 * Holds the shared enums for cable side, aid platform and protocol, and the transport exceptions;
 * a silent aid raises a TransportException subtype with a fixed message.
 */
using System;

namespace DynamicHearing.Eulear.EulearApi
{
    public enum ProgrammerCable
    {
        Left = 0,
        Right = 1
    }

    /// <summary>
    /// HearingAidDetector parses a DetectedHearingAid's name into this enum, so those names must
    /// stay in step.
    /// </summary>
    public enum HearingAidPlatform
    {
        Unknown,
        Wolverine,
        Voyageur
    }

    public enum CommsProtocol
    {
        I2C,
        SDA
    }

    public class TransportException : Exception
    {
        public TransportException(string message)
            : base(message)
        {
        }
    }

    public class HearingAidDisconnectionException : TransportException
    {
        public HearingAidDisconnectionException()
            : base("The hearing aid did not answer the programmer")
        {
        }
    }
}
