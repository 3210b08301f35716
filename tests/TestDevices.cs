using System;
using System.Collections.Generic;
using DORRAVEL.Comms.Managed.StandIns;

namespace DORRAVEL.Comms.Managed.Tests
{
    /// <summary>
    /// A test-only programmer link that answers each command it is sent with the next of the replies it was given
    /// </summary>
    internal class ReplayDevice : ProgrammerStandIn
    {
        private readonly Queue<byte[]> replies;

        public ReplayDevice(params byte[][] replies)
            : base("replay", 0x54, 0x55)
        {
            this.replies = new Queue<byte[]>(replies);
            // The device is connected so that a programmer can use it as soon as it is built.
            Connect();
        }

        public List<byte[]> Sent { get; } = new List<byte[]>();

        /// <summary>
        /// The short timeout keeps timeout tests fast.
        /// </summary>
        protected override TimeSpan ReceiveTimeout => TimeSpan.FromMilliseconds(50);

        protected override void SendOutgoingData(byte[] data)
        {
            Sent.Add(data);

            // Once the replies run out, sends are still recorded but nothing answers them.
            if (replies.Count > 0)
            {
                Replies.AddRange(replies.Dequeue());
            }
        }
    }

    /// <summary>
    /// Every report is kept in order so tests can check the last one.
    /// </summary>
    internal class ProgressLog : List<(FirmwareStatus status, int percent)>, IProgress<(FirmwareStatus status, int percent)>
    {
        public void Report((FirmwareStatus status, int percent) value) => Add(value);
    }
}
