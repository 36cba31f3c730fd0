using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.Bode100.MidLayer.FileResources;
using SolbeLor.Bode100.Engine;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.DemoDevice;
using SolbeLor.DemoDevice.DemoDevices;
using SolbeLor.DemoDevice.DemoDevices.Configurations;
using SolbeLor.LibUsbDevice;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using CommonExtensions = SolbeLor.BaseCommon.BaseCommonExtensions;
using Bode100DeviceType = SolbeLor.Tools.Common.Devices.DeviceType;

#pragma warning disable CS1591

namespace SolbeLor.Bode100.MidLayer
{
    /// <summary>
    /// Class to hold global definitions (Bode 100)
    /// </summary>
    public static class Bode100Device
    {
        public static bool IsTestEngineAvailable { get; set; } = false;

        /// <summary>
        /// Type of a Bode 100 that reports the product id of a device without firmware, which
        /// <see cref="CheckIsBode100"/> accepts besides the R1 and R2 ids.
        /// </summary>
        public static DeviceType TypeOfBode100 => (DeviceType)0xF000;

        /// <summary>
        /// Dictionary for created measurement task handlers
        /// </summary>
        private static readonly Dictionary<string, MeasurementTaskHandler> CreatedMeasurementTaskHandlers = new();

        /// <summary>
        /// Raised when a Bode 100 device has been added.
        /// </summary>
        public static GlobalEvent<DeviceInformation> DeviceAdded { get; } =
            new(nameof(Bode100Device), nameof(DeviceAdded));

        /// <summary>
        /// Raised when a Bode 100 device has been removed.
        /// </summary>
        public static GlobalEvent<(DeviceInformation, RemoveType)> DeviceRemoved { get; } =
            new(nameof(Bode100Device), nameof(DeviceRemoved));
        
        static Bode100Device()
        {
            // Engine-wide plug-in and removal events are filtered, so only this device family's
            // vendor and product ids are passed on through this class's events.
            EngineBase.DeviceAdded += (s, e) =>
            {
                if (CheckIsBode100(e.Value.VendorId, e.Value.ProductId))
                    DeviceAdded.Raise(s, e.Value);
            };

            EngineBase.DeviceRemoved += (s, e) =>
            {
                if (CheckIsBode100(e.Value.Item1.VendorId, e.Value.Item1.ProductId))
                    DeviceRemoved.Raise(s, e.Value);
            };

            // Registered here so that demo devices create the R2 calibration type.
            DemoDevice.DemoDevices.Bode100DemoDevice.DeviceCalibrationFactory = 
                (flash, serialNumber) => new Bode100R2DemoDeviceCalibration(flash, serialNumber);
        }

        /// <summary>
        /// Queries the connected devices list. Note that a device is listed within the list even if it is already
        /// created.
        /// </summary>
        /// <returns>
        /// Dictionary with serial number as key and corresponding
        /// <see cref="DeviceInformation" /> as value
        /// </returns>
        public static Dictionary<string, DeviceInformation> QueryConnectedDevices()
        {
            // Both device lists are queried in parallel. A failing query, for example without the
            // USB driver or library, is logged and treated as an empty list, so it can hide
            // neither the other revision nor the devices of other families.
            List<Task<Dictionary<string, DeviceInformation>>> tasks = new()
            {
                Task.Run(() =>
                {
                    try
                    {
                        return Bode100R1Engine<Bode100R1Device>.ConnectedDevices;
                    }
                    catch (Exception exp)
                    {
                        Log.Write(
                            () => string.Format(LogMessages.ErrorGettingR1DeviceList, exp.Message),
                            "Engine", LogLevel.Error, null, exp);
                        return new Dictionary<string, DeviceInformation>();
                    }
                }),
                Task.Run(() =>
                {
                    try
                    {
                        return Bode100R2Engine.ConnectedDevices;
                    }
                    catch (Exception exp)
                    {
                        Log.Write(
                            () => string.Format(LogMessages.ErrorGettingR2DeviceList, exp.Message),
                            "Engine", LogLevel.Error, null, exp);
                        return new Dictionary<string, DeviceInformation>();
                    }
                })
            };

            Task[] tasksArray = tasks.Cast<Task>().ToArray();

            Task.WaitAll(tasksArray);
            
            // Entries are merged and sorted by serial number. If both lists hold the same serial
            // number, ToDictionary throws.
            Dictionary<string, DeviceInformation> result = 
                tasks.SelectMany(t => t.Result).OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            
            if (IsTestEngineAvailable)
                result.Add(CommonDefinitions.Bode100TestDeviceSerialNumber.TestEngineTicked(1),
                    new DeviceInformation(CommonDefinitions.Bode100TestDeviceSerialNumber.TestEngineTicked(1),
                        Common.Bode100 + ' ' + Common.TestDeviceName,
                        Bode100DeviceType.Bode100R2, DeviceConnectionType.Simulation,
                        CommonDefinitions.Bode100VendorId, CommonDefinitions.Bode100R2ProductId,
                        typeof(Bode100Device).Assembly.GetName().Version, null, "-"));
            return result;
        }

        /// <summary>
        /// The demo devices of the demo folder (SolbeLor.DemoDevice), read from their configuration files by
        /// <see cref="QueryDemoDevices"/>.
        /// </summary>
        private static readonly Lazy<DemoDeviceManager> DemoDevices = new(() => new DemoDeviceManager());

        /// <summary>
        /// Folder holding the demo device folder (<see cref="CommonDemoDeviceDefinitions.DemoDeviceDirectory"/>)
        /// and the folder of their devices under test (<see cref="CommonDemoDeviceDefinitions.DuTDirectory"/>).
        /// </summary>
        public static string DemoDeviceFolderPath => DemoDevices.Value.DemoDeviceFolderPath;

        /// <summary>
        /// Lists the demo Bode 100 devices of the demo folder. Each entry carries the demo device
        /// manager in its additional data, so <see cref="Open"/> opens it on the demo engine.
        /// </summary>
        /// <returns>Dictionary with serial number as key and the device information as value</returns>
        public static Dictionary<string, DeviceInformation> QueryDemoDevices() =>
            Bode100DemoDevice.QueryAvailableDevices(DemoDevices.Value);

        private static readonly object OpenLock = new();

        public static bool UseDeviceInitialization { get; set; } = true;
        public static bool UseSourceSettling { get; set; } = true;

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

        internal static bool UseInternalCalibration { get; set; } = true;

        /// <summary>
        /// An event that is called during <see cref="Open"/> if a device (Engine) could not be created.
        /// </summary>
        public static event EventHandler<EventArgs<int>>? OpenExceptionOccurred;

        /// <summary>
        /// Opens a <see cref="Bode100MeasurementTaskHandler" /> instance of the given device.
        /// </summary>
        /// <param name="device">The <see cref="DeviceInformation" /> of the connected device</param>
        /// <param name="suiteFactory">A factory lambda with parameters <see cref="Bode100MeasurementTaskHandler"/> and
        /// <see cref="MeasurementMode"/>, which creates an instance of the used <see cref="MeasurementSuiteBase{TDeviceConfiguration,TTask}"/></param>
        /// <param name="engineStatusCallback">An optional action to set the download status during firmware programming</param>
        /// <param name="internalCalibrationStatusCallback">An optional action to set the status of the internal calibration</param>
        /// <param name="firmwarePath">An optional path to a custom firmware to download</param>
        /// <param name="maxRetries">
        /// An optional maximum retry count to open the device. Defaults to <see cref="P:SolbeLor.BaseCommon.CommonDefinitions.MaxErrorCount"/>
        /// </param>
        /// <param name="enforceProgramming">
        /// <c>true</c> to forcefully reprogram the device if necessary, <c>false</c> to prevent firmware downgrade.
        /// </param>
        /// <param name="initializeInBackground">
        /// Initialize device settings (e.g. sweep, receiver, etc.) in background after open. 
        /// Set to <c>true</c> to allow faster startup in use cases where the user can adjust settings before a measurement is started. 
        /// Set to <c>false</c> to force blocking initialization or if the device is intended to be used in background.
        /// </param>
        /// <param name="pipeline">External <see cref="ITaskPipeline"/> that should be used in creating the <see cref="MeasurementTaskHandler"/></param>
        /// <exception cref="InternalCalibrationException">
        /// Thrown when the internal calibration fails. The exception contains required diagnostic data to
        /// save or send to support.
        /// </exception>
        /// <returns>Bode100 <see cref="MeasurementTaskHandler" /> instance</returns>
        public static MeasurementTaskHandler Open(DeviceInformation device,
            Func<IMeasurementTaskHandler, MeasurementMode,
                MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask>> suiteFactory,
            Action<double>? engineStatusCallback = null, Action<double>? internalCalibrationStatusCallback = null,
            string? firmwarePath = null, int? maxRetries = null, bool enforceProgramming = false, bool initializeInBackground = false,
            ITaskPipeline? pipeline = null)
        {
            var serialNumber = device.SerialNumber;
            // Test engine serial numbers get the current tick count appended, which makes each
            // open a new key in the handler dictionary. Because of this, repeated opens of the
            // simulated unit give separate handlers rather than reusing one. The DeviceInformation
            // is rebuilt so the handler is stored under the changed serial number.
            if (IsTestEngineAvailable && device.SerialNumber.StartsWith(CommonDefinitions.Bode100TestDeviceSerialNumber.TestEngineTicked(1)))
            {
                serialNumber += DateTime.Now.Ticks;
                device = new DeviceInformation(serialNumber, device.Name, device.Type, device.Connection, device.VendorId, device.ProductId, device.FirmwareVersion,
                    device.MinimalBodeAnalyzerSuiteVersion, "-");
            }

            // All opening runs under OpenLock, so two callers cannot create engines or handlers
            // for the same serial number at the same time. The lock also covers every retry and
            // its 100 ms waits.
            lock (OpenLock)
            {
                InternalCalibrationException? internalCalibrationException = null;
                TaskCanceledException? canceledException = null;

                // Every exception type counts as transient. An open is tried up to maxRetries
                // times (or MaxErrorCount by default), with a fixed 100 ms wait between tries.
                RetryPolicy policy =
                    new(ErrorDetectionStrategy.On<Exception>(), maxRetries ?? CommonDefinitions.MaxErrorCount,
                        TimeSpan.FromMilliseconds(100),
                        TimeSpan.FromMilliseconds(100));

                policy.Retrying += (_, args) =>
                {
                    Log.Write(() => string.Format(Exceptions.DeviceOpenEngineException, args.CurrentRetryCount),
                        nameof(Bode100Device), LogLevel.Error, null, args.LastException);
                    OpenExceptionOccurred?.Invoke(null,
                        new EventArgs<int>(args.CurrentRetryCount));
                };

                // Each retry attempt runs this whole lambda again, so the early checks are
                // repeated on every try. If a handler for the serial number already exists, it is
                // returned and no second engine is created.
                return policy.ExecuteAction(() =>
                {
                    // An internal calibration failure is kept from the previous attempt and thrown
                    // again straight away. Without this, a retry would reopen the device and
                    // repeat a calibration that already failed, instead of passing the original
                    // exception with its diagnostic data to the caller.
                    if (internalCalibrationException != null)
                        throw internalCalibrationException;
                    if (canceledException != null)
                        throw canceledException;

                    // If the engine already knows this serial number and it is marked invalid, the
                    // method returns null without opening anything. Only a missing entry or a
                    // valid state goes on to create an engine.
                    if (EngineBase.KnownDeviceStates.TryGetValue(serialNumber, out var deviceIsValid) && !deviceIsValid)
                        return null;
                    if (CreatedMeasurementTaskHandlers.TryGetValue(serialNumber, out var existingTaskHandler))
                        return existingTaskHandler;

                    IInternalEngine<ICommandDefinition>? engine = null;
                    var statusHandler = engineStatusCallback != null
                        ? new EventHandler<EventArgs<double>>((_, e) => engineStatusCallback(e.Value))
                        : null;
                    try
                    {
                        engine = GetEngine(serialNumber, device);

                        if (statusHandler != null)
                        {
                            engine.StatusUpdate += statusHandler;
                        }

                        var firmwareDownloadResult = engine.DownloadFirmware(firmwarePath, enforceProgramming);

                        // A user cancel of the firmware download is turned into
                        // TaskCanceledException. It is kept and thrown again on every retry, so
                        // the open and download are not repeated.
                        if (firmwareDownloadResult == FirmwareErrorCode.CanceledByUser)
                        {
                            canceledException = new TaskCanceledException();
                            throw canceledException;
                        }
                        
                        // Any other firmware failure returns null without an exception, so it is
                        // never retried and no handler is registered.
                        if (firmwareDownloadResult != FirmwareErrorCode.Success)
                        {
                            (engine as EngineBase)?.ShutDown(false);
                            return null;
                        }

                        CreateMeasurementTaskHandler(device, engine, suiteFactory, pipeline);
                        // The handler is read back from the dictionary by serialNumber. This works
                        // because CreateMeasurementTaskHandler stores it under
                        // device.SerialNumber, and the two match after the test engine rename
                        // above.
                        CreateOrLoadInternalCalibration(CreatedMeasurementTaskHandlers[serialNumber], internalCalibrationStatusCallback, initializeInBackground, suiteFactory);
                    }
                    catch (InternalCalibrationException e)
                    {
                        internalCalibrationException = e;
                        (engine as EngineBase)?.ShutDown(false);
                        throw;
                    }
                    catch (Exception exp)
                    {
                        Log.Write(() => exp.Message, "Engine", LogLevel.Error, null, exp);
                        (engine as EngineBase)?.ShutDown(false);
                        throw;
                    }
                    finally
                    {
                        // The status handler is detached whether the open succeeds or fails, so a
                        // retained engine does not keep calling a caller's progress callback after
                        // Open has returned.
                        if (statusHandler != null && engine != null)
                        {
                            engine.StatusUpdate -= statusHandler;
                        }
                    }

                    return CreatedMeasurementTaskHandlers[serialNumber];
                });
            }
        }

        internal static void InitializeBode(IMeasurementTaskHandler taskHandler,
            Func<IMeasurementTaskHandler, MeasurementMode,
                MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask>> suiteFactory)
        {
            using MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask>
                swpMeasurement = suiteFactory(taskHandler, MeasurementMode.Sweep);

            // Initialization runs one 100 kHz sweep at maximum source level with open calibration
            // and 50 Ω terminations. The optional 500 ms pause after a successful run gives the
            // source time to settle.
            swpMeasurement.DeviceConfiguration.Attenuation[Channel.Input] = Attenuation.Minus20dB;
            swpMeasurement.DeviceConfiguration.Attenuation[Channel.Output] = Attenuation.Minus20dB;
            swpMeasurement.DeviceConfiguration.Bandwidth = ReceiverBandwidth.Is1MHz;
            swpMeasurement.DeviceConfiguration.CalibrationOpen = true;
            swpMeasurement.DeviceConfiguration.SourceLevel =
                swpMeasurement.MeasurementTaskHandler.MinMaxValues[MinMaxValue.MaxSourceLevel].ToVpp();
            swpMeasurement.DeviceConfiguration.Termination[Channel.Input] = Termination.FiftyOhm;
            swpMeasurement.DeviceConfiguration.Termination[Channel.Output] = Termination.FiftyOhm;
            swpMeasurement.DeviceConfiguration.DisableOverflowDetection = false;

            swpMeasurement.SourceMode = SourceMode.SinusoidalContinuousWave;
            swpMeasurement.CheckIsInitialized = false;
            swpMeasurement.ConfigureSweep(new FrequencySweepSettings(100.kHz()));
            if (!swpMeasurement.Execute())
                Log.Write(()=>"Execute => " + Boolean.FalseString, source: "Hardware");
            else if (UseSourceSettling)
                Thread.Sleep(500);

            if(swpMeasurement.MeasurementTaskHandler is MeasurementTaskHandler handler)
            {
                // CalibrationOpen is cleared on the last queued command, so the next command sent
                // does not keep calibration open, and then the source is switched off.
                if (handler.Engine.LastCommandQueued is IBode100CommandDefinition command)
                    command.CalibrationOpen = false; // Reset CalibrationOpen

                handler.Engine.SourceOff();
            }

            // IsInitialized is set even when Execute returns false; the failure is only logged.
            if (taskHandler is MeasurementTaskHandler handlerBase)
                handlerBase.IsInitialized = true;

            Log.Write(()=>$"{nameof(InitializeBode)} => {nameof(IMeasurementTaskHandler.IsInitialized)}={taskHandler.IsInitialized} @ {taskHandler.SerialNumber}", "Hardware", LogLevel.Information);
        }

        internal static bool CheckIsBode100(uint vendorId, uint productId)
        {
            return vendorId == CommonDefinitions.Bode100VendorId && (
                productId == CommonDefinitions.Bode100R1ProductId ||
                productId == CommonDefinitions.Bode100R2ProductId ||
                productId == 0xF000
            );
        }
        
        [ExcludeFromCodeCoverage]
        internal static IInternalEngine<ICommandDefinition> GetEngine(string serialNumber, DeviceInformation? deviceInformation = null)
        {
            var deviceType = deviceInformation?.Type;
            if (IsTestEngineAvailable &&
                serialNumber.StartsWith(CommonDefinitions.Bode100TestDeviceSerialNumber))
            {
                return new TestEngine(deviceType == Bode100DeviceType.Bode100R2
                    ? Files.CalibrationR2
                    : Files.CalibrationR1, serialNumber, deviceType.GetValueOrDefault());
            }
            
            // Demo devices are recognised by comparing the device type, cast to int, with the demo
            // product id. The DemoDeviceManager must be present in AdditionalData, or First
            // throws.
            if ((int)(deviceType ?? 0) == CommonDefinitions.Bode100DemoProductId)
            {
                var demoDeviceManager = deviceInformation.AdditionalData.OfType<DemoDeviceManager>().First();
                if (!demoDeviceManager.AvailableDevices.TryGetValue(serialNumber,
                    out var substituteDevice))
                    throw new ArgumentException("device");

                return new Bode100DemoEngine(((Bode100DemoDevice)substituteDevice).DeviceConfiguration.SerialNumber, (IDemoDevice<Bode100DemoDeviceConfiguration>)substituteDevice, DemoDevice.FileResources.Files
                    .CalibrationDemoDevice);
            }
            
            return TryCreateBode100R1Engine(serialNumber, deviceType) ??
                   new Bode100R2Engine(serialNumber);
        }

        /// <summary>
        /// Type R1 builds an R1 engine. Any other known type returns null, so GetEngine falls back
        /// to R2. An unknown type causes a fresh device query and a single recursive call using the
        /// type that was found; a serial number that is not listed gives null, and therefore R2.
        /// </summary>
        private static IInternalEngine<ICommandDefinition>? TryCreateBode100R1Engine(string serialNumber, Bode100DeviceType? deviceType = null) => deviceType switch
        {
            Bode100DeviceType.Bode100R1 => new Bode100R1Engine<Bode100R1Device>(serialNumber),
            not null => null,    // explicitly given as non-R1
            null => QueryConnectedDevices().TryGetValue(serialNumber, out var deviceInformation)
                ? TryCreateBode100R1Engine(serialNumber, deviceInformation.Type)
                : null           // give up
        };

        private static void CreateMeasurementTaskHandler(DeviceInformation device, IInternalEngine<ICommandDefinition> engine,
            Func<MeasurementTaskHandler, MeasurementMode, MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask>> suiteFactory,
            ITaskPipeline? pipeline = null)
        {
            CreatedMeasurementTaskHandlers.Add(device.SerialNumber, new Bode100MeasurementTaskHandler(device, engine, suiteFactory, pipeline));
            // When the engine becomes inactive, its handler is removed from the dictionary. This
            // frees the serial number for a new Open and lowers ActiveDevicesCount. The handler is
            // found by engine reference, not by key, because the event only supplies the sender.
            engine.IsActiveChanged += (s, _) =>
            {
                if ((s as IEngine)?.IsActive == true)
                    return;

                lock (OpenLock)
                {
                    var kvp = CreatedMeasurementTaskHandlers.FirstOrDefault(kvp => kvp.Value.Engine == s);
                    if (kvp.Value != null)
                        CreatedMeasurementTaskHandlers.Remove(kvp.Key);
                }
            };
        }

        private static void CreateOrLoadInternalCalibration(MeasurementTaskHandler taskHandler, Action<double>? internalCalibrationStatusCallback, bool initializeInBackground,
            Func<IMeasurementTaskHandler, MeasurementMode, MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask>> suiteFactory)
        {
            if (UseInternalCalibration)
            {
                // A calibration is only run when none is enabled yet; otherwise the existing one
                // is used. A failure here reaches Open as InternalCalibrationException.
                if (!taskHandler.InternalCalibration.IsEnabled)
                {
                    Bode100InternalCalibration calibration = (Bode100InternalCalibration)taskHandler.InternalCalibration;
                    calibration.RunCalibration(taskHandler, internalCalibrationStatusCallback);
                }
                
            
                if (UseDeviceInitialization)
                {
                    if (initializeInBackground)
                    {
                        // A background initialization is not awaited, so IsInitialized becomes
                        // true after Open returns, and any exception from it stays inside the
                        // task.
                        Task.Run(() =>
                        {
                            InitializeBode(taskHandler, suiteFactory);
                        });
                    }
                    else
                    {
                        InitializeBode(taskHandler, suiteFactory);
                    }
                }
                else
                {
                    // Without device initialization, or without internal calibration, the handler
                    // is marked initialized with no sweep run.
                    taskHandler.IsInitialized = true;
                }
            }
            else
            {
                taskHandler.IsInitialized = true;
            }
        }
    }
}
