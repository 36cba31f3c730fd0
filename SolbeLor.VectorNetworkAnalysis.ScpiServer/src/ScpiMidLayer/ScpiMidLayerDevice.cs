using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Bode100.Calibrator;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.FRAnalyzer.Calibrator;
using SolbeLor.FRAnalyzer.MidLayer;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Results;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer
{
    /// <summary>
    /// Class for making ScpiMidLayer device reusable (settings will be stored for each of our client)
    /// </summary>
    internal class ScpiMidLayerDevice
    {
        /// <summary>
        /// Stored with everything up to the last '-' dropped, so "A-B-123" is kept as "123"; empty
        /// means the handler supplies the serial number instead.
        /// </summary>
        private readonly string serialNumber;
        /// <summary>
        /// Null when the handler was passed in directly; that case is never resettable and never
        /// re-created.
        /// </summary>
        private readonly Func<string, IMeasurementTaskHandler> measurementTaskHandlerFactory;
        /// <summary>
        /// Set once by ShutDown and never cleared, so a second ShutDown only logs and returns.
        /// </summary>
        private bool isDeviceDown;
        /// <summary>
        /// True only while Reset runs; InitializeAsync polls it and will not create a handler until
        /// it drops back to false.
        /// </summary>
        private bool isResetting;

        #region Public elements

        /// <summary>
        /// Gets the device properties
        /// </summary>
        public ScpiDeviceProperties DeviceProperties { get; private set; }

        /// <summary>
        /// Gets the devices serial number
        /// </summary>
        public string SerialNumber => string.IsNullOrEmpty(serialNumber) ? MeasurementTaskHandler.SerialNumber : serialNumber;

        /// <summary>
        /// Gets the mid layer
        /// </summary>
        public ScpiMidLayer ScpiMidLayer { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScpiMidLayerDevice"/> class.
        /// for the given <paramref name="handler"/>.
        /// </summary>
        /// <remarks>
        /// Directly instantiate the <see cref="MeasurementTaskHandler"/>.
        /// </remarks>
        /// <param name="handler">The handler.</param>
        /// <param name="midLayer">The mid layer.</param>
        public ScpiMidLayerDevice(IMeasurementTaskHandler handler, ScpiMidLayer midLayer)
        {
            MeasurementTaskHandler = handler;
            ScpiMidLayer = midLayer;

            // Only the direct-handler constructor fills DeviceProperties here; the lazy
            // constructor leaves it null until InitializeAsync succeeds.
            DeviceProperties = new ScpiDeviceProperties(handler);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScpiMidLayerDevice"/> class.
        /// for the given <paramref name="serialNumber"/>.
        /// </summary>
        /// <remarks>
        /// The <see cref="MeasurementTaskHandler"/> will be instantiated lazily.
        /// </remarks>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="handlerFactory">The factory to create an instance of <see cref="IMeasurementTaskHandler"/>.</param>
        /// <param name="midLayer">The mid layer.</param>
        public ScpiMidLayerDevice(string serialNumber, Func<string, IMeasurementTaskHandler> handlerFactory, ScpiMidLayer midLayer)
        {
            // Split on a string with no '-' yields the whole string, so a plain serial number
            // passes through unchanged; a null argument throws here.
            this.serialNumber = serialNumber.Split('-').Last();
            measurementTaskHandlerFactory = handlerFactory;
            ScpiMidLayer = midLayer;
        }

        /// <summary>
        /// Gets a value indicating whether the handler should be re-initialized or not.
        /// </summary>
        public bool RequiresInitialization => (measurementTaskHandlerFactory != null) &&
                                              (isResetting || MeasurementTaskHandler == null);

        /// <summary>
        /// Initializes the instance and the <see cref="MeasurementTaskHandler"/> if required.
        /// </summary>
        /// <returns><c>True</c> if the device could be initialized; otherwise, false.</returns>
        public bool Initialize()
        {
            // Blocks the caller on the async initialization; running it on the thread pool keeps
            // its continuations off any captured context the caller may hold.
            return Task.Run(async () => await InitializeAsync().ConfigureAwait(false)).Result;
        }

        /// <summary>
        /// Requests the lock owner as string.
        /// </summary>
        /// <param name="vnaDevice">The vna device.</param>
        /// <returns>A string that represents the connection or device name to the device.</returns>
        public string RequestLockOwner(IVnaDevice vnaDevice)
        {
            // "NONE" is reported when the device has no current user.
            return GetApplicationClientInformation(vnaDevice) ?? "NONE";
        }

        /// <summary>
        /// Gets a value indicating whether this instance can be reset.
        /// </summary>
        public bool IsResettable => (measurementTaskHandlerFactory != null);

        /// <summary>
        /// Resets this instance.
        /// </summary>
        /// <returns><c>True</c> if reset of this instance was possible, otherwise false.</returns>
        public bool Reset()
        {
            // The finally block always clears isResetting, including on the early returns and when
            // shutdown throws.
            try
            {
                // avoid possible second call
                if (isResetting)
                {
                    // A reset already in progress makes a second call return false without
                    // touching the handler.
                    return false;
                }

                // only able to reset the handlers
                if (!IsResettable)
                {
                    return false;
                }

                // first set this instance to a inconsistent state
                isResetting = true;

                // handler already gone - ready to be initialized
                if (MeasurementTaskHandler == null)
                {
                    // Returning true with no handler means the next Initialize will build a fresh
                    // one.
                    return true;
                }

                // The LED listener reads the handler's device, so it is removed before the handler
                // is shut down and disposed.
                UnregisterLedListener();

                // gracefully shutdown the handler
                Task.Run(async () =>
                {
                    // Shutdown is awaited before Dispose so the handler is not disposed while
                    // still stopping.
                    await MeasurementTaskHandler.ShutDownAsync().ConfigureAwait(false);

                    (MeasurementTaskHandler as IDisposable)?.Dispose();

                    // ready to be initialized, this must not happen under lock
                    // because the enumeration might wait for this instance to be initialized
                    MeasurementTaskHandler = null;
                }).Wait();

                // The handler is now null, so RequiresInitialization stays true after isResetting
                // is cleared.
                return true;
            }
            finally
            {
                // back to consistent state
                isResetting = false;
            }
        }

        /// <summary>
        /// Changes or creates a new <paramref name="measurement"/> for an external bridge.
        /// </summary>
        /// <remarks>
        /// New measurement will be created when delivering <c>null</c>.
        /// </remarks>
        /// <param name="measurement">
        /// The <see cref="ScpiMeasurement"/> instance.
        /// (new measurement will be created when delivering <c>null</c>)
        /// </param>
        /// <param name="keepSettings">
        /// <c>True</c> if the settings should be kept; otherwise implicit device settings will be used for the current
        /// measurement.
        /// </param>
        /// <param name="device">
        /// The <see cref="ScpiDevice"/>.
        /// (associated device configuration which is used to access corresponding <see cref="DeviceSettings"/>)
        /// </param>
        /// <returns>
        /// A <see cref="ScpiMeasurement"/> which can be used for further measurements.
        /// </returns>
        public ScpiMeasurement ChangeOrCreateExternalBridgeMeasurement(
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device)
        {
            // create impedance results
            const MeasurementMode mode = MeasurementMode.Impedance;
            // Each mode pairs a MeasurementMode with the results wrapper that reads its values;
            // the wrapper is applied to both new and reused measurements.
            Func<ScpiMeasurement, ScpiResults> resultsFactory = (m) => new ScpiImpedanceResults(m.MeasurementSuite);

            // create and return the measurement
            return ChangeOrCreateMeasurement(mode, measurement, keepSettings, device, resultsFactory);
        }

        /// <summary>
        /// Changes or creates a new <paramref name="measurement"/> for an adapter.
        /// </summary>
        /// <remarks>
        /// New measurement will be created when delivering <c>null</c>.
        /// </remarks>
        /// <param name="measurement">
        /// The <see cref="ScpiMeasurement"/> instance.
        /// (new measurement will be created when delivering <c>null</c>)
        /// </param>
        /// <param name="keepSettings">
        /// <c>True</c> if the settings should be kept; otherwise implicit device settings will be used for the current
        /// measurement.
        /// </param>
        /// <param name="device">
        /// The <see cref="ScpiDevice"/>.
        /// (associated device configuration which is used to access corresponding <see cref="DeviceSettings"/>)
        /// </param>
        /// <returns>
        /// A <see cref="ScpiMeasurement"/> which can be used for further measurements.
        /// </returns>
        public ScpiMeasurement ChangeOrCreateAdapterMeasurement(
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device)
        {
            // create impedance results
            const MeasurementMode mode = MeasurementMode.Impedance;
            Func<ScpiMeasurement, ScpiResults> resultsFactory = (m) => new ScpiImpedanceResults(m.MeasurementSuite);

            // create and return the measurement
            return ChangeOrCreateMeasurement(mode, measurement, keepSettings, device, resultsFactory);
        }

        /// <summary>
        /// Changes or creates a new <paramref name="measurement"/> for a gain measurement.
        /// </summary>
        /// <remarks>
        /// New measurement will be created when delivering <c>null</c>.
        /// </remarks>
        /// <param name="measurement">
        /// The <see cref="ScpiMeasurement"/> instance.
        /// (new measurement will be created when delivering <c>null</c>)
        /// </param>
        /// <param name="keepSettings">
        /// <c>True</c> if the settings should be kept; otherwise implicit device settings will be used for the current
        /// measurement.
        /// </param>
        /// <param name="device">
        /// The <see cref="ScpiDevice"/>.
        /// (associated device configuration which is used to access corresponding <see cref="DeviceSettings"/>)
        /// </param>
        /// <returns>
        /// A <see cref="ScpiMeasurement"/> which can be used for further measurements.
        /// </returns>
        public ScpiMeasurement ChangeOrCreateGainMeasurement(
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device)
        {
            // create gain measurement
            const MeasurementMode mode = MeasurementMode.GainPhase;
            Func<ScpiMeasurement, ScpiResults> resultsFactory = (m) => new ScpiGainPhaseResults(m.MeasurementSuite);

            return ChangeOrCreateMeasurement(mode, measurement, keepSettings, device, resultsFactory);
        }

        /// <summary>
        /// Changes or creates a new <paramref name="measurement"/> for an s21 measurement.
        /// </summary>
        /// <remarks>
        /// New measurement will be created when delivering <c>null</c>.
        /// </remarks>
        /// <param name="measurement">
        /// The <see cref="ScpiMeasurement"/> instance.
        /// (new measurement will be created when delivering <c>null</c>)
        /// </param>
        /// <param name="keepSettings">
        /// <c>True</c> if the settings should be kept; otherwise implicit device settings will be used for the
        /// current measurement.
        /// </param>
        /// <param name="device">
        /// The <see cref="ScpiDevice"/>.
        /// (associated device configuration which is used to access corresponding <see cref="DeviceSettings"/>)
        /// </param>
        /// <returns>
        /// A <see cref="ScpiMeasurement"/> which can be used for further measurements.
        /// </returns>
        public ScpiMeasurement ChangeOrCreateS21Measurement(
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device)
        {
            // create S21 measurement
            const MeasurementMode mode = MeasurementMode.S21;
            Func<ScpiMeasurement, ScpiResults> resultsFactory = (m) => new ScpiGainPhaseResults(m.MeasurementSuite);
            return ChangeOrCreateMeasurement(mode, measurement, keepSettings, device, resultsFactory);
        }

        /// <summary>
        /// Changes or creates a new <paramref name="measurement"/> for an one port measurement.
        /// </summary>
        /// <remarks>
        /// New measurement will be created when delivering <c>null</c>.
        /// </remarks>
        /// <param name="measurement">
        /// The <see cref="ScpiMeasurement"/> instance.
        /// (new measurement will be created when delivering <c>null</c>)
        /// </param>
        /// <param name="keepSettings">
        /// <c>True</c> if the settings should be kept; otherwise implicit device settings will be used for the current
        /// measurement.
        /// </param>
        /// <param name="device">
        /// The <see cref="ScpiDevice"/>.
        /// (associated device configuration which is used to access corresponding <see cref="DeviceSettings"/>)
        /// </param>
        /// <returns>
        /// A <see cref="ScpiMeasurement"/> which can be used for further measurements.
        /// </returns>
        public ScpiMeasurement ChangeOrCreateOnePortMeasurement(
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device)
        {
            // create one port measurement
            const MeasurementMode mode = MeasurementMode.OnePort;
            Func<ScpiMeasurement, ScpiResults> resultsFactory =
                (m) => new ScpiImpedanceResults(m.MeasurementSuite);
            return ChangeOrCreateMeasurement(mode, measurement, keepSettings, device, resultsFactory);
        }

        /// <summary>
        /// Changes or creates a new <paramref name="measurement"/> for an one port measurement (with external coupler).
        /// </summary>
        /// <remarks>
        /// New measurement will be created when delivering <c>null</c>.
        /// </remarks>
        /// <param name="measurement">
        /// The <see cref="ScpiMeasurement"/> instance.
        /// (new measurement will be created when delivering <c>null</c>)
        /// </param>
        /// <param name="keepSettings">
        /// <c>True</c> if the settings should be kept; otherwise implicit device settings will be used for the current
        /// measurement.
        /// </param>
        /// <param name="device">
        /// The <see cref="ScpiDevice"/>.
        /// (associated device configuration which is used to access corresponding <see cref="DeviceSettings"/>)
        /// </param>
        /// <returns>
        /// A <see cref="ScpiMeasurement"/> which can be used for further measurements.
        /// </returns>
        public ScpiMeasurement ChangeOrCreateS11ExternalCouplerMeasurement(
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device)
        {
            // create one port measurement
            const MeasurementMode mode = MeasurementMode.Impedance;
            // Uses Impedance mode like the adapter and bridge variants but reports reflection
            // results instead of impedance results.
            Func<ScpiMeasurement, ScpiResults> resultsFactory = (m) => new ScpiReflectionResults(m.MeasurementSuite);
            return ChangeOrCreateMeasurement(mode, measurement, keepSettings, device, resultsFactory);
        }

        /// <summary>
        /// Changes or creates a new <paramref name="measurement"/> for an one port measurement (with internal coupler).
        /// </summary>
        /// <remarks>
        /// New measurement will be created when delivering <c>null</c>.
        /// </remarks>
        /// <param name="measurement">
        /// The <see cref="ScpiMeasurement"/> instance.
        /// (new measurement will be created when delivering <c>null</c>)
        /// </param>
        /// <param name="keepSettings">
        /// <c>True</c> if the settings should be kept; otherwise implicit device settings will be used for the current
        /// measurement.
        /// </param>
        /// <param name="device">
        /// The <see cref="ScpiDevice"/>.
        /// (associated device configuration which is used to access corresponding <see cref="DeviceSettings"/>)
        /// </param>
        /// <returns>
        /// A <see cref="ScpiMeasurement"/> which can be used for further measurements.
        /// </returns>
        public ScpiMeasurement ChangeOrCreateS11OnePortMeasurement(
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device) =>
            ChangeOrCreateMeasurement(
                MeasurementMode.OnePort,
                measurement,
                keepSettings,
                device,
                (m) => new ScpiReflectionResults(m.MeasurementSuite),
                MeasurementSubMode.OnePortCoupler);

        /// <summary>
        /// Changes or creates a new <paramref name="measurement"/> for a series thru measurement.
        /// </summary>
        /// <remarks>
        /// New measurement will be created when delivering <c>null</c>.
        /// </remarks>
        /// <param name="measurement">
        /// The <see cref="ScpiMeasurement"/> instance.
        /// (new measurement will be created when delivering <c>null</c>)
        /// </param>
        /// <param name="keepSettings">
        /// <c>True</c> if the settings should be kept; otherwise implicit device settings will be used for the current
        /// measurement.
        /// </param>
        /// <param name="device">
        /// The <see cref="ScpiDevice"/>.
        /// (associated device configuration which is used to access corresponding <see cref="DeviceSettings"/>)
        /// </param>
        /// <returns>
        /// A <see cref="ScpiMeasurement"/> which can be used for further measurements.
        /// </returns>
        public ScpiMeasurement ChangeOrCreateSeriesThruMeasurement(
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device)
        {
            const MeasurementMode mode = MeasurementMode.SeriesThru;
            Func<ScpiMeasurement, ScpiResults> resultsFactory = (m) => new ScpiImpedanceResults(m.MeasurementSuite);
            return ChangeOrCreateMeasurement(mode, measurement, keepSettings, device, resultsFactory);
        }

        /// <summary>
        /// Changes or creates a new <paramref name="measurement"/> for a shunt thru measurement.
        /// </summary>
        /// <remarks>
        /// New measurement will be created when delivering <c>null</c>.
        /// </remarks>
        /// <param name="measurement">
        /// The <see cref="ScpiMeasurement"/> instance.
        /// (new measurement will be created when delivering <c>null</c>)
        /// </param>
        /// <param name="keepSettings">
        /// <c>True</c> if the settings should be kept; otherwise implicit device settings will be used for the current
        /// measurement.
        /// </param>
        /// <param name="device">
        /// The <see cref="ScpiDevice"/>.
        /// (associated device configuration which is used to access corresponding <see cref="DeviceSettings"/>)
        /// </param>
        /// <returns>
        /// A <see cref="ScpiMeasurement"/> which can be used for further measurements.
        /// </returns>
        public ScpiMeasurement ChangeOrCreateShuntThruMeasurement(
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device)
        {
            const MeasurementMode mode = MeasurementMode.ShuntThru;
            Func<ScpiMeasurement, ScpiResults> resultsFactory = (m) => new ScpiImpedanceResults(m.MeasurementSuite);

            return ChangeOrCreateMeasurement(mode, measurement, keepSettings, device, resultsFactory);
        }

        /// <summary>
        /// Changes or creates a new <paramref name="measurement"/> for a voltage/current gain measurement.
        /// </summary>
        /// <remarks>
        /// New measurement will be created when delivering <c>null</c>.
        /// </remarks>
        /// <param name="measurement">
        /// The <see cref="ScpiMeasurement"/> instance.
        /// (new measurement will be created when delivering <c>null</c>)
        /// </param>
        /// <param name="keepSettings">
        /// <c>True</c> if the settings should be kept; otherwise implicit device settings will be used for the current
        /// measurement.
        /// </param>
        /// <param name="device">
        /// The <see cref="ScpiDevice"/>.
        /// (associated device configuration which is used to access corresponding <see cref="DeviceSettings"/>)
        /// </param>
        /// <returns>
        /// A <see cref="ScpiMeasurement"/> which can be used for further measurements.
        /// </returns>
        public ScpiMeasurement ChangeOrCreateVoltageCurrentGainMeasurement(
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device)
        {
            const MeasurementMode mode = MeasurementMode.VoltageCurrentGain;
            // Voltage/current gain is shown through the impedance results wrapper, not the
            // gain-phase one.
            Func<ScpiMeasurement, ScpiResults> resultsFactory = (m) => new ScpiImpedanceResults(m.MeasurementSuite);

            return ChangeOrCreateMeasurement(mode, measurement, keepSettings, device, resultsFactory);
        }

        /// <summary>
        /// Shuts down the device.
        /// </summary>
        /// <param name="handlerFromOutside"><c>True</c> if the instance should not created by this instance and shutdown will be called from outside else false.</param>
        public void ShutDown(bool handlerFromOutside)
        {
            if (isDeviceDown)
            {
                var message = Resources.DeviceAlreadyDown;
                Log.Write(() => message);
                return;
            }

            // Marked down before the null check so a device without a handler is still treated as
            // shut down.
            isDeviceDown = true;

            if (MeasurementTaskHandler == null)
            {
                return;
            }

            var serial = MeasurementTaskHandler.SerialNumber;
            var shutDown = nameof(ShutDown);
            var serialNumber = nameof(SerialNumber);
            Log.Write(() => $"{shutDown} {serialNumber}: {serial}");

            UnregisterLedListener();

            // only shutdown our created MeasurementTaskHandler (in the case ScpiMidLayer has instantiated it)
            if (!handlerFromOutside)
            {
                Task.Run(async () =>
                {
                    await MeasurementTaskHandler.ShutDownAsync().ConfigureAwait(false);
                }).Wait();
                // Unlike Reset, the handler is not disposed here, only shut down and released.
                MeasurementTaskHandler = null;
            }
        }

        internal bool IsDeviceCalibrationAllowed
        {
            get
            {
                var handler = MeasurementTaskHandler as MeasurementTaskHandler;
                // False when the handler is absent or not the concrete MeasurementTaskHandler
                // type.
                var result = (handler?.Engine.IsCalibrationAllowed ?? false);
                return result;
            }
        }

        /// <summary>
        /// Null unless the handler is the concrete type and its engine exposes an embedded device.
        /// </summary>
        internal IEmbeddedDevice EmbeddedDevice => ((MeasurementTaskHandler as
                                                        MeasurementTaskHandler)?.Engine as IEngine<IEmbeddedDevice>)?.Device;

        #endregion

        #region Internal elements

        /// <summary>
        /// Gets the <see cref="IMeasurementTaskHandler"/> which should only be use while lock is active.
        /// </summary>
        internal IMeasurementTaskHandler MeasurementTaskHandler { get; private set; }

        /// <summary>
        /// Gets the connected clients.
        /// </summary>
        internal List<TcpClient> ConnectedClients { get; private set; }

        /// <summary>
        /// Applies <paramref name="clients"/> information.
        /// </summary>
        /// <param name="clients">An <see cref="IEnumerable{TcpClient}"/>.</param>
        internal void ApplyClientsInformation(IEnumerable<TcpClient> clients)
        {
            // Copies the sequence into a snapshot; later changes to the source are not reflected
            // until this is called again.
            ConnectedClients = clients.ToList();
        }

        /// <summary>
        /// Creates a <see cref="ICalibrator"/> for this instance.
        /// </summary>
        /// <param name="scpiDevice">A <see cref="IApplyCalibratorValues"/> implementation to be forwarded into <see cref="ICalibrator"/>.</param>
        /// <returns>An instance of <see cref="ICalibrator"/>.</returns>
        internal ICalibrator CreateCalibrator(IApplyCalibratorValues scpiDevice = null)
        {
            return CreateDeviceCalibrator(scpiDevice);
        }

        #endregion

        #region Private elements

        private static void UpdateCrucialDeviceSettings(ScpiMeasurement measurement, IDeviceSettings settings)
        {
            // The tuple carries a validity flag followed by the attenuator and termination values
            // for channel 1 and channel 2.
            var result = measurement.CheckDeviceSettings();

            // check if we have crucial settings cached
            var valid = result.Item1;
            var attenuatorCh1 = result.Item2;
            var attenuatorCh2 = result.Item3;
            var attenuatorTerminationChannel1 = result.Item4;
            var attenuatorTerminationChannel2 = result.Item5;

            // crucial settings are missing - apply defaults
            if (!valid)
            {
                // Only when the cached values are invalid are the four gain attenuator/termination
                // settings overwritten; otherwise the kept settings stay as they are.
                settings.GainAttenuatorChannel1 = attenuatorCh1;
                settings.GainAttenuatorChannel2 = attenuatorCh2;
                settings.GainTerminationChannel1 = attenuatorTerminationChannel1;
                settings.GainTerminationChannel2 = attenuatorTerminationChannel2;
            }
        }

        /// <summary>
        /// Order matters: values from the measurement are loaded first, then defaults for the mode
        /// and connected device type overwrite them.
        /// </summary>
        private static void ApplyDeviceSettings(ScpiMeasurement measurement, ScpiDevice scpiDevice, MeasurementSubMode? subMode)
        {
            // get device settings
            var deviceSettings = scpiDevice.DeviceSettings;

            // step 1: preset values from measurement
            deviceSettings.InitializeMeasurement(measurement);

            // determine connected device
            var device = scpiDevice.ConnectedDevice;

            // step 2: some overrides needed by MeasurementMode
            // step 3: some overrides needed by ConnectedDevice
            CommonHelper.ApplyDefaultSettings(
                measurement.MeasurementSuite.MeasurementMode,
                device.Type,
                deviceSettings,
                subMode ?? default(MeasurementSubMode),
                true);
        }

        private GlobalSystemEvent<ConfigurationBlocks> ConfigurationChangedEvent { get; set; }

        private void RegisterLedListener()
        {
            // Each registration creates a new event object; UnregisterLedListener must dispose the
            // previous one before re-registering.
            ConfigurationChangedEvent = new GlobalSystemEvent<ConfigurationBlocks>(CommonBodeDefinitions.WebInterfaceSaveSettingsEventId);
            ConfigurationChangedEvent.Raised += (_, blocks) =>
            {
                Log.Write(() => $"{CommonBodeDefinitions.WebInterfaceSaveSettingsEventId} @ {nameof(ScpiDevice)}: {blocks}");
                // The handler may be gone (reset or shutdown) when the event fires, so nothing is
                // updated then.
                if (EmbeddedDevice == null)
                {
                    return;
                }

                var settings = SettingsContainer.Deserialize(false);
                settings.LedConfiguration.UpdateLedData(EmbeddedDevice.InitValues.LedData);
                // Pushes the reloaded LED data from the saved settings to the device right after a
                // configuration save.
                EmbeddedDevice.UpdateLed(0xFF, 0);
            };
        }

        private void UnregisterLedListener()
        {
            ConfigurationChangedEvent?.Dispose();
            ConfigurationChangedEvent = null;
        }

        private async Task<bool> InitializeAsync()
        {
            // instance is initialized, no work needed
            if (measurementTaskHandlerFactory == null)
            {
                return true;
            }

            try
            {
                // wait until released
                while (isResetting)
                {
                    // Polls every 5 ms until Reset finishes, so a new handler is never created
                    // while the old one is still shutting down.
                    await Task.Delay(5).ConfigureAwait(false);
                }

                // already initialized
                if (MeasurementTaskHandler != null)
                {
                    // Repeated Initialize calls reuse the existing handler.
                    return true;
                }

                // note: this is only a very small workaround which will fix the never ending resource occupation in
                //       the service mode e.g. after a reboot without busy engine
                if (OperatingSystem.IsLinux() && ScpiDevice.BoardDeviceType == DeviceType.Bode500)
                {
                    // On Linux with a Bode503 board, the stale entry for this serial number is
                    // removed so the factory can claim the device again.
                    ScpiMidLayer.DeviceManager.ConnectedDevices.Remove(serialNumber);
                }

                // factory returns an instance of IMeasurementTaskHandler which can be passed to our new ScpiDevice instance
                MeasurementTaskHandler = measurementTaskHandlerFactory(serialNumber);
                // The LED listener is registered only after the handler exists, because its
                // callback reads the handler's embedded device.
                RegisterLedListener();

                // update our device properties
                DeviceProperties = new ScpiDeviceProperties(MeasurementTaskHandler);

                return true;
            }
            catch (InvalidOperationException e)
            {
                Log.Write(() => SolbeLor.BaseCommon.ResourceLibrary.Exceptions.UnhandledException, exception: e);
                // InvalidOperationException is logged at the default level; any other exception is
                // logged as an error. Both report failure as false.
                return false;
            }
            catch (Exception e)
            {
                Log.Write(() => SolbeLor.BaseCommon.ResourceLibrary.Exceptions.UnhandledException, LogLevel.Error, e);
                return false;
            }
        }

        private string GetApplicationClientInformation(IVnaDevice device)
        {
            // connected = null => no connection
            // SCPI BODE/IP[192.168.0.100]#https://127.0.0.1/instr.dll?SCPI@NETANA => format https
            // SCPI BODE/TCP[???.???.???.???]#https://127.0.0.1/instr.dll?SCPI@NETANA => format https (???? pending release)
            // SCPI BODE/IP[192.168.0.100:5000]#BODE100-19TT+020 => format local
            // SCPI BODE/TCP[???.???.???.???:5000]#BODE100-19TT+020 => format local (??? pending release)
            var connected = device.CurrentUser;
            if (string.IsNullOrEmpty(connected))
            {
                return null;
            }

            // if CheckConnection fails => HArdware Information!#[MessageBox]
            const string Pattern = @"\[.*\]";
            // Strips any bracketed part, such as an address in "[...]", before splitting on '@'.
            var checkConnectionFailsRegex = new Regex(Pattern);
            connected = checkConnectionFailsRegex.Replace(connected, string.Empty).Trim();
            var whereIsAt = connected.IndexOf('@');
            var client = string.Empty;

            // "NAME@CLIENT" splits into "NAME" as the owner and "CLIENT" as the client; with no
            // '@' the client stays empty.
            if (whereIsAt >= 0)
            {
                var toRemove = connected.Substring(0, whereIsAt).Trim();
                client = connected.Substring(whereIsAt + 1, connected.Length - whereIsAt - 1).Trim();
                connected = toRemove;
            }

            // append connection
            connected = $"{connected}{Commands.ReturnValueDelimiter}{device.Connection}";

            List<string> clients = new List<string>();

            // With an active handler, the owner is listed with the remote IP addresses of the
            // connected TCP clients; this needs ApplyClientsInformation to have been called,
            // otherwise ConnectedClients is null.
            if (MeasurementTaskHandler != null)
            {
                clients = ConnectedClients.Select(c => (c.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString()).ToList();
            }
            else
            {
                clients.Add(client);
            }

            var clientsAsString = string.Join(Commands.ReturnValueDelimiter, clients);
            // Result shape: owner, delimiter, connection, delimiter, clients joined by the same
            // delimiter.
            connected = connected + Commands.ReturnValueDelimiter + clientsAsString;

            return connected;
        }

        private ScpiMeasurement ChangeOrCreateMeasurement(
            MeasurementMode measurementMode,
            ScpiMeasurement measurement,
            bool keepSettings,
            ScpiDevice device,
            Func<ScpiMeasurement, ScpiResults> resultsFactory,
            MeasurementSubMode? subMode = default)
        {
            ScpiMeasurement result;
            // A null measurement means a new one is built, and it always gets the full default
            // settings.
            if (measurement == null)
            {
                // get new instance
                result = new ScpiMeasurement(
                    MeasurementTaskHandler,
                    measurementMode,
                    subMode,
                    device);

                // new measurement needs settings
                ApplyDeviceSettings(result, device, subMode);
            }
            else
            {
                // get current instance
                result = measurement;
                // The mode is switched before settings are applied, so the defaults are chosen for
                // the new mode.
                result.ChangeMeasurementMode(measurementMode, keepSettings);

                // measurement switch must apply new settings
                if (!keepSettings)
                {
                    // apply recommended settings
                    ApplyDeviceSettings(result, device, subMode);
                }
                else
                {
                    // update crucial settings
                    UpdateCrucialDeviceSettings(result, device.DeviceSettings);
                }
            }

            // apply results mode
            result.ConfigureResult(resultsFactory);

            return result;
        }

        private ICalibrator CreateDeviceCalibrator(IApplyCalibratorValues scpiDevice)
        {
            ICalibrator calibrator;
            // Throws NotSupportedException for device types with no calibrator; a null handler
            // throws before the switch is reached.
            switch (MeasurementTaskHandler.DeviceType)
            {
                // BODE100 calibrator
                case DeviceType.Bode100:
                case DeviceType.Bode101:
                    var bode100Calibrator = (this.MeasurementTaskHandler as Bode100MeasurementTaskHandler);
                    calibrator = new Bode100Calibrator(bode100Calibrator);
                    break;

                // FR calibrator
                case DeviceType.FrAnalyzer:
                    var frAnalyzerMeasurementTaskHandler = (this.MeasurementTaskHandler as FRAnalyzerMeasurementTaskHandler);
                    calibrator = new FRAnalyzerCalibrator(frAnalyzerMeasurementTaskHandler);
                    break;

                // BODE500 calibrator
                case DeviceType.Bode500:
                    // Only the Bode500 calibrator receives the forwarded scpiDevice, which may be
                    // null.
                    var bode500MeasurementTaskHandler = (this.MeasurementTaskHandler as Bode500MeasurementTaskHandler);
                    calibrator = new Bode500Calibrator(scpiDevice, bode500MeasurementTaskHandler);
                    break;

                default:
                    var message = string.Format(
                        Resources.NoCalibratorDefinedForDevicesOfType,
                        MeasurementTaskHandler.DeviceType);
                    throw new NotSupportedException(message);
            }

            return calibrator;
        }

        #endregion
    }
}
