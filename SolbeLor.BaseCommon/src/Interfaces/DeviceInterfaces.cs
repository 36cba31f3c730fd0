/*
 * Contracts for device-layer parts: a property-change callback; start, stop and disposal; and
 * IDevice. IDevice exposes a device's type and USB ids and lets callers list devices, initialize
 * one with an optional serial number, log its status, reset it and close it.
 */
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Logging;
using System.Collections.Generic;
using Enumerations = SolbeLor.BaseCommon.Enumerations;


namespace SolbeLor.BaseCommon.Interfaces;

public interface IOnPropertyChanged
{
    void OnPropertyChanged(string name);  
}

internal interface IStopable
{
    void Stop();
}

internal interface IStartable
{
    void Start();
}

/// <summary>
/// A part that is started, stopped and released, such as a device's buffer listener.
/// </summary>
internal interface IStartStopable : IStartable, IStopable, IDisposable
{
}

internal interface IDevice
{
    DeviceType DeviceType { get; }
    uint VendorId { get; }
    uint ProductId { get; }

    Dictionary<string, DeviceInformation> EnumerateDevices();
    void Init(string serialNumber = null);
    void LogDeviceStatus(LogLevel logLevel);
    bool ResetDevice();
    void Close();
}
