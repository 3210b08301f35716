/*
 * Adds up the total time spent sending and receiving by starting and stopping one stopwatch per
 * direction from the transport callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DORRAVEL.Comms.Managed
{
    public class TimingLogger : ITransportLogger
    {

        Stopwatch SendingStopwatch = new Stopwatch();
        Stopwatch ReceivingStopwatch = new Stopwatch();


        public void ResetStopwatches()
        {
            SendingStopwatch.Reset();
            ReceivingStopwatch.Reset();
        }

        public TimeSpan SendingTime => SendingStopwatch.Elapsed;
        public TimeSpan ReceivingTime => ReceivingStopwatch.Elapsed;

        public void OnSendStarted(IEnumerable<byte> commandToSend)
        {
            // Start resumes the stopwatch rather than restarting it, so times add up across
            // transfers until ResetStopwatches; sends of 5 ms and 7 ms give a SendingTime of 12
            // ms.
            SendingStopwatch.Start();
        }

        public void OnSendComplete()
        {
            SendingStopwatch.Stop();
        }

        public void OnReceiveStarted()
        {
            ReceivingStopwatch.Start();
        }

        public void OnReceiveComplete(IEnumerable<byte> receivedResponse)
        {
            ReceivingStopwatch.Stop();
        }
    }
}
