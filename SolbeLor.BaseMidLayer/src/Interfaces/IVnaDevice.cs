using SolbeLor.Tools.Common.Interfaces;
using System;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// A listed device; one user holds it through Lock until Release is called.
/// </summary>
public interface IVnaDevice : IDeviceItem
{
    string Name { get; }
    string Description { get; }
    string Color { get; }
    string CurrentUser { get; }
    DeviceStatus Status { get; }
    string StatusDescription { get; }
    DeviceInformation Hardware { get; }
    DeviceConnectionType Connection { get; }
    /// <summary>
    /// Returns false when another user already holds the lock.
    /// </summary>
    bool Lock(string user);
    /// <summary>
    /// forceRelease frees the device even when the current user does not hold it.
    /// </summary>
    void Release(bool forceRelease = false);

    /// <summary>
    /// Open a connection to the device.
    /// </summary>
    /// <param name="engineStatusCallback">Callback to inform about the start operation of the device.</param>
    /// <param name="internalCalibrationStatusCallback">Callback to inform about the status of internal calibration.</param>
    /// <param name="enforceProgramming">
    /// Causes the engine script to be reloaded and the device parameters reinitialized.
    /// That means it will take longer to open the connection.
    /// Use only if the device is not initialized properly.
    /// </param>
    /// <param name="initializeInBackground">Wait for the device to be initialized. Waiting can be performed in the background or the calling thread can be blocked.</param>
    /// <exception cref="CommunicationException"></exception>
    IMeasurementTaskHandler Open(string user, Action<double>? engineStatusCallback = null, Action<double>? internalCalibrationStatusCallback = null, bool enforceProgramming = false, bool initializeInBackground = false, ITaskPipeline? pipeline = null, LogSettingsData? logDataSettings = null);

    /// <summary>
    /// Create a suite with the corresponding <see cref="MeasurementMode"/>.
    /// </summary>
    IMeasurementSuite CreateSuite(IMeasurementTaskHandler measurementTaskHandler, MeasurementMode mode);
}
