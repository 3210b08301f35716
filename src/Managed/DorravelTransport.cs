/*
 * Wraps each transfer so every registered logger is told before and after it, around abstract
 * methods that subclasses implement for the raw bytes, protocol, platform and open or close.
 */
using System.Collections.Generic;
using System.Linq;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed
{
    /// <summary>
    /// A channel to a hearing aid, which tells its loggers of all the traffic it carries
    /// </summary>
    public abstract class DorravelTransport
    {
        public abstract CommsProtocol Protocol { get; }

        public abstract HearingAidPlatform Platform { get; }

        /// <summary>
        /// The list is read afresh on each transfer, so a logger added later sees only later
        /// traffic.
        /// </summary>
        public IList<ITransportLogger> Loggers { get; } = new List<ITransportLogger>();

        public abstract void Open();

        public abstract void Close();

        public IEnumerable<byte> ReceiveData(int numBytesToRead)
        {
            foreach (var logger in Loggers)
            {
                logger.OnReceiveStarted();
            }

            // The result is copied once, so the loggers and the caller get the same bytes and a
            // lazy implementation runs only once.
            var received = ReceiveDataImplementation(numBytesToRead).ToArray();

            foreach (var logger in Loggers)
            {
                logger.OnReceiveComplete(received);
            }

            return received;
        }

        public void SendData(IEnumerable<byte> dataToSend)
        {
            var bytes = dataToSend.ToArray();

            foreach (var logger in Loggers)
            {
                logger.OnSendStarted(bytes);
            }

            // If this throws, no logger gets OnSendComplete.
            SendDataImplementation(bytes);

            foreach (var logger in Loggers)
            {
                logger.OnSendComplete();
            }
        }

        protected abstract IEnumerable<byte> ReceiveDataImplementation(int numBytesToRead);

        protected abstract void SendDataImplementation(IEnumerable<byte> dataToSend);
    }
}
