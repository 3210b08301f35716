/*
 * Base class for the per-cable transports. It holds the parent programmer and cable and keeps an
 * open flag. On Close it tells the parent, which closes the shared device only when no side has an
 * open transport.
 */
using System;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed
{
    internal abstract class AhpTransport : DorravelTransport
    {
        protected readonly AhpBase Parent;

        internal AhpTransport(AhpBase parent, ProgrammerCable side)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            Parent = parent;

            Side = side;
        }

        public ProgrammerCable Side { get; }

        /// <summary>
        /// Hook the parent calls after switching to this cable; it does nothing unless overridden.
        /// </summary>
        internal virtual void OnSideChange()
        {
        }

        public bool IsOpen { get; private set; }

        public override void Open()
        {
            IsOpen = true;
        }

        public override void Close()
        {
            IsOpen = false;

            Parent.OnTransportClosed();
        }
    }
}
