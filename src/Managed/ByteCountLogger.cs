/*
 * A transport logger that only keeps running totals of bytes sent and received. Each logged
 * sequence is counted as it passes, and the hooks that carry no bytes do nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace DORRAVEL.Comms.Managed
{
    internal class ByteCountLogger : ITransportLogger
    {
        public long SendByteCount { get; private set; }

        public long ReceiveByteCount { get; private set; }

        public void OnReceiveStarted()
        {
        }

        public void OnReceiveComplete(IEnumerable<byte> receivedResponse)
        {
            ReceiveByteCount += receivedResponse.Count();
        }

        public void OnSendStarted(IEnumerable<byte> commandToSend)
        {
            SendByteCount += commandToSend.Count();
        }

        public void OnSendComplete()
        {
        }
    }
}
