/*
 * Runs timed, polling send and receive loops over stream primitives that subclasses supply, with
 * virtual hooks around each transfer. ReceiveData polls until it has read the requested byte count
 * or ReceiveTimeout elapses. SendData clears the streams, waits up to SendTimeout for the output
 * to become ready, then writes the whole buffer. One stopwatch is restarted at the start of each
 * receive and each send wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace DORRAVEL.Comms.Managed
{
    public abstract class CommsDevice : ICommsDevice
    {
        public CommsDeviceMode DeviceMode { get; set; }
        public TimeSpan YieldWaitTime
            => DeviceMode == CommsDeviceMode.Safe ? TimeSpan.FromMilliseconds(100) : TimeSpan.FromMilliseconds(1);

        protected virtual void OnPrepareForReading()
        {
        }

        protected virtual void OnCleanupAfterReading()
        {
        }

        protected virtual void OnPrepareForSending()
        {
        }

        protected virtual void OnCleanupAfterSending()
        {
        }

        protected virtual bool IsOutputReadyToSend() => true;

        //Yield in reading/sending loops to allow other threads to run
        protected virtual void OnYieldThread()
        {
        }

        protected virtual TimeSpan ReceiveTimeout => TimeSpan.FromSeconds(3);
        protected virtual TimeSpan SendTimeout => TimeSpan.FromSeconds(1);

        //Don't copy this to another timer without giving it a moment's thought.
        //Look for in-system timers suitable for measuring short send/receive times.
        private readonly Stopwatch communicationTimer = new Stopwatch();

        public IEnumerable<byte> ReceiveData(int numBytesToRead)
        {
            byte[] receiveDataBuffer = new byte[numBytesToRead];
            // A zero-byte request returns an empty array without calling any hook or starting the
            // timer, and a negative count fails when the array is allocated.
            if (numBytesToRead == 0)
            {
                return receiveDataBuffer;
            }

            OnPrepareForReading();

            int bytesRead = 0;

            //Start a stopwatch when we begin transmission to allow us to implement a timeout
            communicationTimer.Restart();

            while (communicationTimer.Elapsed.Ticks < ReceiveTimeout.Ticks)
            {
                if (IsDataAvailable())
                {
                    // ReadIncomingData may return fewer bytes than asked, so the offset and the
                    // remaining length move forward; for a 10-byte request, a read of 4 then a
                    // read of 6 fills the buffer and ends the loop.
                    bytesRead += ReadIncomingData(receiveDataBuffer, bytesRead, numBytesToRead - bytesRead);
                    if (bytesRead == numBytesToRead)
                    {
                        break;
                    }
                }

                OnYieldThread();
            }

            // Cleanup runs before the count check, so it happens whether the read completed or
            // timed out.
            OnCleanupAfterReading();

            if (bytesRead < numBytesToRead)
            {
                // Any shortfall, a partial read included, is reported as a timeout, and the bytes
                // already read are not returned.
                throw new AhpException(AhpReturnCode.Timeout, "No Incoming Data");
            }

            return receiveDataBuffer;
        }

        public void SendData(IEnumerable<byte> dataToSend)
        {
            OnPrepareForSending();
            
            EnsureStreamsAreEmpty();

            // A byte[] argument is used as it is; any other sequence is enumerated once into a new
            // array.
            byte[] dataToSendAsArray = (dataToSend as byte[]) ?? dataToSend.ToArray();

            communicationTimer.Restart();
            while (!IsOutputReadyToSend())
            {
                // Readiness is polled with OnYieldThread between checks; if the default 1 s
                // SendTimeout passes without readiness, the send fails and SendOutgoingData is
                // never called.
                if (communicationTimer.Elapsed.Ticks > SendTimeout.Ticks)
                {
                    throw new AhpException(AhpReturnCode.WriteFailed, "Outgoing Bluetooth connection is not available");
                }

                OnYieldThread();
            }

            SendOutgoingData(dataToSendAsArray);

            OnCleanupAfterSending();
        }

        public abstract void Close();

        public abstract bool IsConnected { get; }

        public abstract string Address { get; }
        protected abstract bool IsDataAvailable();
        protected abstract int ReadIncomingData(byte[] buffer, int offset, int length);
        protected abstract void EnsureStreamsAreEmpty();
        protected abstract void SendOutgoingData(byte[] data);
    }
}
