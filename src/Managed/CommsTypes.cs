/*
 * Declares the contracts shared by the managed comms layer. These cover adapters that hand out
 * devices, devices that send and receive raw bytes, loggers notified around each send and receive,
 * and enums for device mode and firmware update progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using DORRAVEL.Comms.Managed;

namespace DORRAVEL.Comms.Managed
{
    public interface ICommsAdapter
    {
        bool IsPlatformAvailable { get; }
        bool IsPlatformFaulted { get; }
        bool IsAvailable { get; }
        IList<string> AvailableDevices { get; }
        ICommsDevice AcquireDevice(string address);
        ICommsDevice CurrentlyConnectedDevice { get; }
    }

    public interface ICommsDevice
    {
        CommsDeviceMode DeviceMode { get; set; }
        void Close();
        IEnumerable<byte> ReceiveData(int numBytesToRead);
        void SendData(IEnumerable<byte> dataToSend);
        bool IsConnected { get; }

        string Address { get; }
        TimeSpan YieldWaitTime { get; }
    }

    /// <summary>
    /// Adds an asynchronous way to fetch device addresses alongside the synchronous
    /// AvailableDevices list.
    /// </summary>
    public interface IDiscoveringCommsAdapter : ICommsAdapter
    {
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        Task<IList<string>> GetAvailableDevicesAsync();
    }

    /// <summary>
    /// CommsDevice maps Safe to a YieldWaitTime of 100 ms and Fast to 1 ms.
    /// </summary>
    public enum CommsDeviceMode
    {
        Fast,
        Safe
    }

    public enum FirmwareStatus
    {
        UpdateNotRequired,
        WritingFirmware,
        VerifyngFirmware,
        Updated,
        UpdateFailed
    }

    /// <summary>
    /// CommandLogger records bytes only from OnSendStarted and OnReceiveComplete, while
    /// TimingLogger uses all four calls to time sends and receives.
    /// </summary>
    public interface ITransportLogger
    {
        void OnSendStarted(IEnumerable<byte> commandToSend);
        void OnSendComplete();
        void OnReceiveStarted();
        void OnReceiveComplete(IEnumerable<byte> receivedResponse);
    }

    public interface INotatingTransportLogger : ITransportLogger
    {
        void LogNote(string note);
    }

    internal interface IAhpFirmwareProvider
    {
        int EmbeddedFirmwareVersion { get; }
        IEnumerable<KeyValuePair<int, byte[]>> FirmwarePages { get; }
        IEnumerable<Tuple<AhpCommand, byte[], int?>> DeviceRestartCommands { get; }
        int FirmwareVersionPageAddress { get; }
        int ParseFirmwareVersion(IEnumerable<byte> versionPageData);
    }
}
