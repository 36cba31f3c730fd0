using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolbeLor.Bode500.Engine;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.EmbeddedDevice;
using System.Linq;

namespace SolbeLor.Bode500.MidLayer;

public static class Bode500Device
{
    #region Lock

    private static readonly object OpenLock = new();

    #endregion

    /// <summary>
    /// Stores instances of <see cref="IMeasurementTaskHandler"/> of all connected Bode 500.<br/>
    /// This is used to signal <see cref="IMeasurementTaskHandler.StatusUpdate"/> event while some action runs in engine (eg. <see cref="IMeasurementTaskHandler.RestartApplicationAsync()"/>
    /// </summary>
    private static readonly Dictionary<string, IMeasurementTaskHandler> CreatedMeasurementTaskHandlers = new();

    #region IsTestEngineAvailable

    /// <summary>
    /// If true, devices from <see cref="Bode500TestDevice"/> are returned in next calls of <see cref="QueryConnectedDevices"/>
    /// </summary>
    public static bool IsTestEngineAvailable { get; set; } = false;

    #endregion

    /// <summary>
    /// Returns how many devices are currently "in use".<br/>
    /// This means <see cref="Open"/> was called for each, but no <see cref="IMeasurementTaskHandler"/>  was disposed yet.
    /// </summary>
    public static int ActiveDevicesCount
    {
        get
        {
            lock (OpenLock)
            {
                return CreatedMeasurementTaskHandlers.Count;
            }
        }
    }
    public static Dictionary<string, DeviceInformation> QueryConnectedDevices()
    {
        Dictionary<string, DeviceInformation> deviceInfos = new();

        if (CommonBodeDefinitions.IsDeviceType(DeviceType.Bode500) == true)
        {
            foreach (var (device, info) in EngineBase<Bode500R1Device, Bode500CommandDefinition>.StaticDevice.EnumerateDevices())
            {
                // Add throws on a duplicate serial number, so real and test devices must not share
                // one.
                deviceInfos.Add(device, info);
            }
        }

        // Test devices are added only while IsTestEngineAvailable is true; each call reads the
        // flag again.
        if (!IsTestEngineAvailable)
        {
            return deviceInfos;
        }
            
        foreach (var (device, info) in EngineBase<Bode500TestDevice, Bode500CommandDefinition>.StaticDevice.EnumerateDevices())
        {
            deviceInfos.Add(device, info);
        }

        return deviceInfos;
    }

    /// <summary>
    /// Open a specific device, the connection to this device is available with <see cref="IMeasurementTaskHandler.MessageBasedSession"/>.<br/>
    /// This automatically invokes <see cref="Bode500DeviceConfiguration.ToApplication"/>. Sweeps will not work before this step.
    /// </summary>
    public static IMeasurementTaskHandler? Open(DeviceInformation info, Func<IMeasurementTaskHandler, MeasurementMode, MeasurementSuiteBase<Bode500DeviceConfiguration, MeasurementTask>> suiteFactory, Action<double>? engineStatusCallback = null, ITaskPipeline? pipeline = null)
    {
        // The whole open, including the firmware download and the start-up measurement, runs under
        // OpenLock, so opens are serialized and ActiveDevicesCount waits for them.
        lock (OpenLock)
        {
            // Serial numbers that start with the test-device prefix get the simulated engine;
            // every other serial number is opened as real hardware.
            IInternalEngine<ICommandDefinition> engine = info.SerialNumber.StartsWith(CommonDefinitions.Bode500TestDeviceSerialNumber) == false
                ? new Bode500Engine<Bode500R1Device>(info.SerialNumber)
                : new Bode500Engine<Bode500TestDevice>(info.SerialNumber);

            EventHandler<EventArgs<double>>? statusNotifier = engineStatusCallback == null ? null : (_, e) => engineStatusCallback(e.Value);
            if (statusNotifier != null)
            {
                engine.StatusUpdate += statusNotifier;
            }

            try
            {
                // Ensure latest available firmware is downloaded
                FirmwareErrorCode code = engine.DownloadFirmware();
                // Any code greater than Success is logged as a warning.
                Log.Write(() => $"{nameof(engine.DownloadFirmware)} = {code}", "Hardware", code > FirmwareErrorCode.Success ? LogLevel.Warning : LogLevel.Info);

                // An aborted update is reported as a cancellation, not as a null result, so
                // callers can tell a user abort apart from a device that cannot be used.
                if (code == FirmwareErrorCode.UpdateAborted)
                {
                    throw new TaskCanceledException();
                }
                
                // If device MCU is in firmware mode, we must not try to access it
                if (code != FirmwareErrorCode.Success)
                {
                    // A null result means the device stays out of the active set and no handler is
                    // created.
                    (engine as EngineBase)?.ShutDown(false);
                    return null;
                }
            }
            finally
            {
                // The status callback only covers the firmware download; it is detached here even
                // when the download throws or the device is rejected.
                if (statusNotifier != null)
                {
                    engine.StatusUpdate -= statusNotifier;
                }
            }

            Bode500MeasurementTaskHandler taskHandler = new(info, engine, pipeline);
            // Replaces any earlier handler for the same serial number, so opening a device twice
            // counts it only once.
            CreatedMeasurementTaskHandlers[info.SerialNumber] = taskHandler;

            // Fires on every change of IsActive; the handler only removes the entry when the
            // engine reports inactive, which is what keeps ActiveDevicesCount accurate.
            engine.IsActiveChanged += (s, _) =>
            {
                // If the device got deactivated, remove it from the dictionary
                if (s is IEngine { IsActive: true })
                {
                    return;
                }

                lock (OpenLock)
                {
                    // Looks the entry up by engine identity rather than by serial number, because
                    // the handler stored under that serial number may already have been replaced
                    // by a later Open of the same device.
                    KeyValuePair<string, IMeasurementTaskHandler> kvp = CreatedMeasurementTaskHandlers.FirstOrDefault(kvp => (object?)(kvp.Value as MeasurementTaskHandler)?.Engine == s);
                    var (_, value) = kvp;
                    if (value != null)
                    {
                        CreatedMeasurementTaskHandlers.Remove(kvp.Key);
                    }
                }
            };

            InitializeDevice(taskHandler, suiteFactory);
            return taskHandler;
        }
    }

    /// <summary>
    /// Initializes the device with some settings for <see cref="MeasurementMode.VectorMode"/>. 
    /// The user must change the <see cref="Bode500DeviceConfiguration"/> afterwards if he wants different settings
    /// </summary>
    internal static void InitializeDevice(IMeasurementTaskHandler taskHandler, Func<IMeasurementTaskHandler, MeasurementMode, MeasurementSuiteBase<Bode500DeviceConfiguration, MeasurementTask>> suiteFactory)
    {
        Log.Write(() => "InitializeDevice...", "Hardware", LogLevel.Info, taskHandler);
        // For safety reasons, to initialize the device, a simple transmission measurement is made.
        using var suite = suiteFactory(taskHandler, MeasurementMode.VectorMode);

        Log.Write(() => "InitializeDevice -> DeviceConfiguration...", "Hardware", LogLevel.Debug, taskHandler);
        suite.DeviceConfiguration.Attenuation[Channel.Channel1] = Attenuation.Attenuation0dB;
        suite.DeviceConfiguration.Attenuation[Channel.Channel2] = Attenuation.Attenuation0dB;
        suite.DeviceConfiguration.Bandwidth = ReceiverBandwidth.BW1kHz;
        suite.DeviceConfiguration.SourceOn = false;
        // Sets the maximum source level while the source stays off, so no signal is applied during
        // the start-up measurement.
        suite.DeviceConfiguration.SourceLevel = suite.MeasurementTaskHandler.MinMaxValues[MinMaxValue.SrcMaxVpp].ToVpp();
        suite.DeviceConfiguration.Termination[Channel.Channel1] = Termination.T50Ohm;
        suite.DeviceConfiguration.Termination[Channel.Channel2] = Termination.T50Ohm;
        suite.DeviceConfiguration.DisableOverflowDetection = false;
        suite.SourceMode = SourceMode.Fixed;
        // Turned off because this measurement runs before IsInitialized is set and would otherwise
        // be refused.
        suite.CheckIsInitialized = false;

        Log.Write(() => "InitializeDevice -> ConfigureSweep...", "Hardware", LogLevel.Info, taskHandler);
        // Uses one fixed frequency of 300 kHz, which fits SourceMode.Fixed.
        suite.ConfigureSweep(new FrequencySweepSettings(300.kHz()));
        
        Log.Write(() => "InitializeDevice -> Execute...", "Hardware", LogLevel.Debug, taskHandler);
        // A failed start-up measurement is only logged; the device is still marked initialized and
        // returned.
        if (!suite.Execute())
        {
            Log.Write(() => "Execute => " + bool.FalseString, "Hardware", LogLevel.Warning);
        }
        
        if (suite.MeasurementTaskHandler is MeasurementTaskHandler taskHandlerImpl)
        {
            if (taskHandlerImpl.Engine.LastCommandQueued is Bode500CommandDefinition cmd)
            {
                // Marks the last queued command as having the source on, so the SourceOff call
                // below is treated as a real change and actually switches the source off rather
                // than being skipped as redundant.
                cmd.SourceOn = true;
            }
            taskHandlerImpl.Engine.SourceOff();
        }

        if (taskHandler is MeasurementTaskHandler taskHandlerImpl2)
        {
            // Only concrete MeasurementTaskHandler instances carry the settable flag; other
            // implementations keep their own IsInitialized value.
            taskHandlerImpl2.IsInitialized = true;
        }
        
        Log.Write(() => $"{nameof(InitializeDevice)} => {nameof(taskHandler.IsInitialized)}={taskHandler.IsInitialized} @ {taskHandler.SerialNumber}", "Hardware", LogLevel.Info, taskHandler);
    }
}
