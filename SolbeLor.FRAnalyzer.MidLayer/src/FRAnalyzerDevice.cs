using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.FRAnalyzer.Engine;
using SolbeLor.FRAnalyzer.MidLayer.Properties;
using SolbeLor.FtdiDevice.FtdiWin;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.FRAnalyzer.MidLayer
{
    public static class FRAnalyzerDevice
    {
        #region Fields

        static readonly object OpenLock = new object();
        static readonly Dictionary<string, MeasurementTaskHandler> CreatedMeasurementTaskHandlers = new Dictionary<string, MeasurementTaskHandler>();

        #endregion Fields

        #region Properties

        public static bool IsTestEngineAvailable { get; set; } = false;

        public static bool UseSourceSettling { get; set; }

        public static int ActiveDevicesCount
        {
            get
            {
                lock (OpenLock)
                {
                    // The count changes as devices are opened and as disconnected engines remove
                    // their handlers.
                    return CreatedMeasurementTaskHandlers.Count;
                }
            }
        }

        #endregion Properties

        #region Events

        /// <inheritdoc cref="EngineBase.DeviceAdded"/>
        public static GlobalEvent<DeviceInformation> DeviceAdded { get; } = new GlobalEvent<DeviceInformation>(nameof(FRAnalyzerDevice));

        /// <inheritdoc cref="EngineBase.DeviceRemoved"/>
        public static GlobalEvent<(DeviceInformation, RemoveType)> DeviceRemoved { get; } = new GlobalEvent<(DeviceInformation, RemoveType)>(nameof(FRAnalyzerDevice));

        #endregion Events

        #region Ctor

        static FRAnalyzerDevice()
        {
            // Forward the engine's device events for FRAnalyzer devices

            // Device Added
            EngineBase.DeviceAdded += (s, e) =>
            {
                // Only devices matching the FRAnalyzer vendor and product IDs are forwarded, so
                // subscribers never see other hardware handled by the engine.
                if (CheckIsFRAnalyzer(e.Value.VendorId, e.Value.ProductId))
                {
                    DeviceAdded.Raise(s, e.Value);
                }
            };

            // Device Removed
            EngineBase.DeviceRemoved += (s, e) =>
            {
                if (CheckIsFRAnalyzer(e.Value.Item1.VendorId, e.Value.Item1.ProductId))
                {
                    DeviceRemoved.Raise(s, e.Value);
                }
            };
        }

        /// <summary>
        /// Get a list of all connected Franeo devices.
        /// </summary>
        /// <returns>All connected FRAnalyzers</returns>
        /// <remarks>
        /// This list only contains the descriptions of the measurement devices but no active connections,
        /// so you can't measure with these but query which device should me opened.
        /// To get active connections, just use <see cref="Open"/>. Once you got a device,
        /// use <see cref="MeasurementTaskHandler.IsCompatibleWith"/> to check if it's compatible with
        /// your code or if you need to specially handle it.
        /// </remarks>
        [ExcludeFromCodeCoverage]
        public static Dictionary<string, DeviceInformation> ConnectedDevices
        {
            get
            {
                Dictionary<string, DeviceInformation> devices;

                try
                {
                    devices = FRAnalyzerEngine.ConnectedDevices
                        .Where(kvp => CheckIsFRAnalyzer(kvp.Value.VendorId, kvp.Value.ProductId))
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
                catch (Exception e) when (e is FT_EXCEPTION || e is DllNotFoundException)
                {
                    Log.Write(() => Exceptions.ErrorGettingFraneoDeviceList, LogCategory.Engine, LogLevel.Error, null, e);

                    devices = new Dictionary<string, DeviceInformation>();
                }

                if (IsTestEngineAvailable)
                {
                    // The simulated device uses the same vendor and product IDs that
                    // CheckIsFRAnalyzer accepts, so it passes the same filtering as real hardware.
                    // GetEngine recognises it by the test serial-number prefix.
                    var moduleDevice = new DeviceInformation(CommonDefinitions.FraneoTestDeviceSerialNumber.TestEngineTicked(1),
                        Common.Franeo800 + " " + Common.TestDeviceName,
                        DeviceType.FRAnalyzer,
                        DeviceConnectionType.Virtual,
                        5485u,
                        15u,
                        typeof(FRAnalyzerDevice).Assembly.GetName().Version,
                        null,
                        "-");

                    // Add throws if a connected device already has this serial number.
                    devices.Add(moduleDevice.SerialNumber, moduleDevice);
                }
                return devices;
            }
        }

        #endregion Ctor

        #region Methods and Functions

        /// <summary>
        /// Query all connected FRAnalyzer devices.
        /// </summary>
        /// <returns>All connected FRAnalyzers</returns>
        /// <remarks>
        /// This list only contains the descriptions of the measurement devices but no active connections,
        /// so you can't for example perform measurements but query which device should me opened.
        /// To get active connections, just use <see cref="FRAnalyzerDevice.Open"/>. Once you got a device,
        /// use <see cref="MeasurementTaskHandler.IsCompatibleWith"/> to check if it's compatible with
        /// your code or if you need to specially handle it.
        /// </remarks>
        public static Dictionary<string, DeviceInformation> QueryConnectedDevices()
        {
            // A single query runs on the thread pool and is waited for. The result is sorted by
            // serial number, so callers get a stable order.
            var sn = new List<Task<Dictionary<string, DeviceInformation>>>() { Task.Run(() => ConnectedDevices.ToDictionary(i => i.Key, i => i.Value)) };

            Task[] tasks = sn.Cast<Task>().ToArray();
            Task.WaitAll(tasks);

            var final = sn.SelectMany(t => t.Result).OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            return final;
        }

        /// <summary>
        /// Opens a FRAnalyzer device and get the corresponding task handler.
        /// </summary>
        /// <param name="device">Device info, as it can be optained by <see cref="ConnectedDevices"/></param>
        /// <param name="statusCallback">Informs about the current status of a longer lasting operation</param>
        /// <param name="firmwarePath">Path of the firmware to download. Passing null will download the internal firmware.</param>
        /// <param name="enforceProgramming">If true the firmware will be programmed even if the right firmware version is already on the device. This is only useful when using a firmware from a custom path.</param>
        /// <param name="initializeInBackground">If true the communication will be initialized on a extra thread to save startup time.</param>
        /// <param name="pipeline">The task handler's task pipeline processing the resulfting sweep data.</param>
        /// <value>Hardware connection to the FRAnalyzer device</value>
        /// <exception cref="TaskCanceledException">Operation canceled</exception>
        [ExcludeFromCodeCoverage]
        public static MeasurementTaskHandler Open(DeviceInformation device, Action<double> statusCallback = null, string firmwarePath = null, bool enforceProgramming = false,
            bool initializeInBackground = false, ITaskPipeline pipeline = null)
        {
            // Handlers are keyed by serial number, so a second Open for a device that is already
            // open returns the existing handler without touching the engine or reloading firmware.
            var serialNumber = device.SerialNumber;

            // The lock covers the whole open sequence, including firmware download and, when not
            // in the background, initialization, so concurrent callers for any device wait here
            // until it finishes.
            lock (OpenLock)
            {
                if (CreatedMeasurementTaskHandlers.ContainsKey(serialNumber))
                {
                    return CreatedMeasurementTaskHandlers[serialNumber];
                }
                IInternalEngine<ICommandDefinition> engine = null;

                EventHandler<EventArgs<double>> stateUpdateHandler = statusCallback == null ? default(EventHandler<EventArgs<double>>) : (_, e) => statusCallback(e.Value);

                try
                {
                    engine = GetEngine(serialNumber);

                    if (stateUpdateHandler != null)
                    {
                        engine.StatusUpdate += stateUpdateHandler;
                    }

                    // Only SUCCESS_SKIPPED continues to handler creation; ABORTED becomes a
                    // TaskCanceledException and every other code returns null, leaving no handler
                    // registered for this serial number.
                    FirmwareErrorCode ret = engine.DownloadFirmware(firmwarePath, enforceProgramming);

                    if (ret == FirmwareErrorCode.ABORTED)
                    {
                        throw new TaskCanceledException();
                    }
                    else if (ret != FirmwareErrorCode.SUCCESS_SKIPPED)
                    {
                        // for now return null only if the device is not available, but was removed
                        (engine as EngineBase)?.ShutDown(false);
                        return null;
                    }

                    // The handler must be registered before initialization, because both the
                    // foreground and background paths look it up in the dictionary by serial
                    // number.
                    CreateMeasurementTaskHandler(device, engine, pipeline);

                    if (initializeInBackground)
                    {
                        // The background task runs outside the lock and is not awaited, so Open
                        // returns a handler whose IsInitialized is still false, and any exception
                        // in initialization stays inside the task.
                        var task = Task.Run(() => InitializeFraneo(CreatedMeasurementTaskHandlers[serialNumber]));
                    }
                    else
                    {
                        InitializeFraneo(CreatedMeasurementTaskHandlers[serialNumber]);
                    }
                }
                catch
                {
                    (engine as EngineBase)?.ShutDown(false);
                    // On any failure the engine is shut down before rethrowing, but a handler that
                    // was already registered is not removed here.
                    throw;
                }
                finally
                {
                    // The status callback is detached on every path, so it only reports progress
                    // during this Open call and never afterwards.
                    if (stateUpdateHandler != null && engine != null)
                    {
                        engine.StatusUpdate -= stateUpdateHandler;
                    }
                }

                return CreatedMeasurementTaskHandlers[serialNumber];
            }
        }

        [ExcludeFromCodeCoverage]
        private static IInternalEngine<ICommandDefinition> GetEngine(string serialNumber)
        {
            IInternalEngine<ICommandDefinition> engine;
            // The test engine is only used while IsTestEngineAvailable is set. Without it, a test
            // serial number is passed to the real USB engine.
            if (IsTestEngineAvailable && serialNumber.StartsWith(CommonDefinitions.FraneoTestDeviceSerialNumber))
            {
                engine = new TestEngine(Resources.Calibration, serialNumber, DeviceType.FRAnalyzer);
            }
            else
            {
                engine = new FRAnalyzerEngine(serialNumber);
            }

            return engine;
        }

        private static void CreateMeasurementTaskHandler(DeviceInformation device, IInternalEngine<ICommandDefinition> engine, ITaskPipeline pipeline = null)
        {
            CreatedMeasurementTaskHandlers.Add(device.SerialNumber, new FRAnalyzerMeasurementTaskHandler(device, engine, pipeline));
            // When the engine reports that it is no longer active, its handler is dropped from the
            // dictionary so that a later Open for the same serial number builds a fresh engine and
            // handler. A null sender or an engine that is still active leaves the entry in place.
            engine.IsActiveChanged += (s, _) =>
            {
                if (((s as IEngine)?.IsActive ?? false) == true)
                {
                    return;
                }

                // IsActiveChanged event emitted on a disconnect, so let's remove the handler
                lock (OpenLock)
                {
                    var entry = CreatedMeasurementTaskHandlers.FirstOrDefault(kvp => kvp.Value.Engine == s);
                    if (entry.Value != null)
                    {
                        CreatedMeasurementTaskHandlers.Remove(entry.Key);
                    }
                }
            };
        }

        /// <summary>
        /// Setup internal parameters to match the needs of the service software.
        /// </summary>
        /// <param name="taskHandler">The <see cref="FRAnalyzerMeasurementTaskHandler"/> to set up.</param>
        private static void InitializeFraneo(MeasurementTaskHandler taskHandler)
        {
            // Create measurement suite to initialize the Franeo
            using (FRAnalyzerMeasurementSuite suite = new FRAnalyzerMeasurementSuite(taskHandler))
            {
                // Apply 20 dB attenuation on channel 1 and channel 2
                suite.DeviceConfiguration.Attenuation[Channel.One] = Attenuation.A_20dB;
                suite.DeviceConfiguration.Attenuation[Channel.Two] = Attenuation.A_20dB;

                suite.DeviceConfiguration.Bandwidth = ReceiverBandwidth.MHz01;
                suite.DeviceConfiguration.DdsPowerOn = false;
                suite.DeviceConfiguration.SourceLevel = 0.1;
                suite.DeviceConfiguration.DisableOverflowDetection = false;

                // Set the source mode to default
                suite.SourceMode = SolbeLor.BaseMidLayer.Enumerations.SourceMode.Default;

                // Fake initialization in suite
                suite.CheckIsInitialized = false;

                // A single 100 kHz sweep pushes the default configuration above to the device. A
                // failed execution is only logged, and initialization still completes.
                suite.ConfigureSweep(new FrequencySweepSettings(100.kHz()), null, false);
                if (suite.Execute() == false)
                {
                    Log.Write(() => $"{nameof(InitializeFraneo)} => {false}", LogCategory.Hardware, LogLevel.Warning);
                }

                if (UseSourceSettling)
                {
                    // Waits 500 ms after the sweep so the source can settle before it is switched
                    // off.
                    Thread.Sleep(500);
                }

                // Switch off source trough the task handler
                var franeoTaskHandler = suite.MeasurementTaskHandler as MeasurementTaskHandler;
                if (franeoTaskHandler != null)
                {
                    var cmd = franeoTaskHandler.Engine.LastCommandQueued as FRAnalyzerCommandDefinition;
                    if (cmd != null)
                    {
                        // The flag on the last queued command is changed before SourceOff is
                        // called.
                        cmd.DdsPowerOn = true;
                    }
                    franeoTaskHandler.Engine.SourceOff();
                }

                var deviceOption = suite.DeviceOption;

                Log.Write(() => $"{"InitializeFraneo"}.{"DeviceOption"} => {deviceOption}", LogCategory.Hardware, LogLevel.None);

                // This is set only after the sweep and the source-off step, and even if the sweep
                // failed.
                taskHandler.IsInitialized = true;
            }
        }

        #endregion Methods and Functions

        #region Helpers

        [ExcludeFromCodeCoverage]
        private static bool CheckIsFRAnalyzer(uint vendorId, uint productId)
        {
            // This is the single ID pair that identifies an FRAnalyzer; the filters and the
            // simulated device all rely on it.
            return vendorId == 5485u && productId == 15u;
        }

        #endregion Helpers
    }
}
