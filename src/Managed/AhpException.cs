/*
 * A transport error raised by the programmer that keeps the non-Ok return code from the response
 * header alongside the message.
 */
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed
{
    public class AhpException : TransportException
    {
        public AhpException(AhpReturnCode code, string message)
            : base(message)
        {
            ErrorCode = code;
        }

        public AhpException(AhpReturnCode code)
            : base($"Programmer communications error: {code}")
        {
            ErrorCode = code;
        }

        public AhpReturnCode ErrorCode { get; }
    }
}
