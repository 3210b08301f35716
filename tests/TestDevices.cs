using System;
using System.Collections.Generic;

namespace DORRAVEL.Comms.Managed.Tests
{
    /// <summary>
    /// A test-only programmer link that answers each command it is sent with the next of the replies it was given
    /// </summary>
    internal class ReplayDevice : CommsDevice
    {
        private readonly Queue<byte[]> replies;

        private readonly List<byte> incoming = new List<byte>();

        private bool isConnected = true;

        public ReplayDevice(params byte[][] replies)
        {
            this.replies = new Queue<byte[]>(replies);
        }

        public List<byte[]> Sent { get; } = new List<byte[]>();

        public override string Address => "replay";

        public override bool IsConnected => isConnected;

        public override void Close()
        {
            isConnected = false;
        }

        protected override TimeSpan ReceiveTimeout => TimeSpan.FromMilliseconds(50);

        protected override bool IsDataAvailable() => incoming.Count > 0;

        protected override int ReadIncomingData(byte[] buffer, int offset, int length)
        {
            var count = Math.Min(length, incoming.Count);
            incoming.CopyTo(0, buffer, offset, count);
            incoming.RemoveRange(0, count);
            return count;
        }

        protected override void EnsureStreamsAreEmpty()
        {
            incoming.Clear();
        }

        protected override void SendOutgoingData(byte[] data)
        {
            Sent.Add(data);

            if (replies.Count > 0)
            {
                incoming.AddRange(replies.Dequeue());
            }
        }
    }

    internal class ProgressLog : List<(FirmwareStatus status, int percent)>, IProgress<(FirmwareStatus status, int percent)>
    {
        public void Report((FirmwareStatus status, int percent) value) => Add(value);
    }
}
