/*
 * Base for platform adapters that tracks at most one connected device and refuses to hand out
 * another while that one stays connected. Availability combines the platform check supplied by
 * subclasses with an overridable adapter check. AcquireDevice obtains its devices through the
 * subclass's GetDevice.
 */
using System;
using System.Collections.Generic;
using DORRAVEL.Comms.Managed;

namespace DORRAVEL.Comms.Managed
{
    public abstract class CommsAdapter : ICommsAdapter
    {
        public abstract bool IsPlatformAvailable { get; }

        protected virtual bool IsPlatformAdapterAvailable => true;

        /// <summary>
        /// True only when the platform exists but the adapter check fails, so this and IsAvailable
        /// are never both true.
        /// </summary>
        public bool IsPlatformFaulted => IsPlatformAvailable && !IsPlatformAdapterAvailable;

        public bool IsAvailable => IsPlatformAvailable && IsPlatformAdapterAvailable;

        public ICommsDevice AcquireDevice(string address)
        {
            if (!IsAvailable)
            {
                throw new InvalidOperationException(
                    "Cannot connect to a new device; the underlying platform's Bluetooth capability is not available");
            }

            // The getter returns null for a disconnected device, so an earlier device that has
            // dropped its connection does not block a new acquisition.
            if (CurrentlyConnectedDevice != null && CurrentlyConnectedDevice.IsConnected)
            {
                throw new InvalidOperationException("Cannot connect to a new device " +
                                                    address + ": the adapter is already connected to device " +
                                                    CurrentlyConnectedDevice.Address);
            }

            CurrentlyConnectedDevice = GetDevice(address);

            return CurrentlyConnectedDevice;
        }

        public ICommsDevice CurrentlyConnectedDevice
        {
            get
            {
                // A null device and a disconnected device both read as null.
                if (!(_currentlyConnectedDevice?.IsConnected ?? false))
                {
                    return null;
                }
                return _currentlyConnectedDevice;
            }
            private set => _currentlyConnectedDevice = value;
        }
        private ICommsDevice _currentlyConnectedDevice;

        public abstract IList<string> AvailableDevices { get; }

        protected abstract ICommsDevice GetDevice(string address);
    }
}
