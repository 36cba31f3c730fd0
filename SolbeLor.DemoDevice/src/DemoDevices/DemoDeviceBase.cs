/*
 * Simulates a measurement device for one configuration. Construction, a configuration update and
 * Init each choose the device under test that the configuration names, falling back to a
 * not-connected one. GenerateSamples asks that device under test for its channel functions at the
 * command's source frequency and lets a shared generator produce samples for their ratio. It then
 * scales each channel by the power state and the channel 1 magnitude and adds uniform noise. The
 * configuration is stored as XML named by its serial number, and the manager's AvailableDevices is
 * read and trimmed by that serial number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Xml.Serialization;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Interfaces;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.DemoDevice.DemoDevices.Configurations;
using SolbeLor.DemoDevice.DuTs;
using SolbeLor.DemoDevice.DuTs.Configurations;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.DemoDevice.DemoDevices
{
    /// <summary>
    /// A simulated device: for each command it generates the samples its source signal gives after
    /// passing the device under test, channel by channel.
    /// </summary>
    internal abstract class DemoDeviceBase<TDeviceConfiguration, TDevice> : IDemoDevice<TDeviceConfiguration, TDevice>
        where TDeviceConfiguration : DemoDeviceConfigurationBase
        where TDevice : DemoDeviceBase<TDeviceConfiguration, TDevice>
    {
        /// <summary>
        /// Static, so one generator serves every device of the same closed generic type.
        /// </summary>
        private static readonly TestSamplesGenerator SamplesGenerator = new();
        /// <summary>
        /// Each device has its own Random; the loop maps its values from [0, 1) to [-1, 1).
        /// </summary>
        private readonly Random noise = new();
        private IDemoDeviceManager manager;

        protected DemoDeviceBase(TDeviceConfiguration configuration, IDemoDeviceManager manager)
        {
            DeviceConfiguration = configuration;
            this.manager = manager;
            // Runs after the manager is stored, because the selection looks the id up in the
            // manager's AvailableDuts; with no manager the device under test is a NotConnectedDut.
            SelectDeviceUnderTest();
        }

        public abstract DeviceType DeviceType { get; }

        public uint VendorId => 5485;

        public abstract uint ProductId { get; }

        public abstract IDeviceCalibration DeviceCalibration { get; protected set; }

        protected abstract double AdcSamplingRate { get; }

        IDemoDeviceManager IDemoDevice<TDeviceConfiguration>.DemoDeviceManager
        {
            get => manager;
            set => manager = value;
        }

        public TDeviceConfiguration DeviceConfiguration { get; private set; }

        public IDeviceUnderTest<IDutConfiguration> DeviceUnderTest { get; set; }

        public DeviceConnectionType Connection => DeviceConnectionType.Simulation;

        public bool IsPowerOn { get; set; }

        protected IEngine<TDevice> Engine { get; private set; }

        /// <summary>
        /// Channel 1 and 2 carry the source signal times the channel functions of the device under
        /// test; channel 1 keeps the source phase, so channel 2 over channel 1 is the ratio of the
        /// functions. A switched-off source gives no signal. The noise level is added to every value.
        /// </summary>
        public virtual Sample[] GenerateSamples(ICommandDefinition commandDefinition)
        {
            var bridges = commandDefinition as IImpedanceBridgeDefinition;
            var bode100Command = commandDefinition as IBode100CommandDefinition;
            // Must run before FunctionChannel1 and FunctionChannel2 are read, since it replaces
            // those functions. A command that lacks either interface gives false for its flags.
            DeviceUnderTest.SelectFunctions(bridges?.Channel1ImpedanceBridge == true, bridges?.Channel2ImpedanceBridge == true,
                bode100Command?.Channel1Resistor50Ohm == true, bode100Command?.Channel2Resistor50Ohm == true,
                bode100Command?.Calibration50Ohm == true, bode100Command?.CalibrationShort == true,
                bode100Command?.CalibrationOpen == true, bode100Command?.CommonIn == true);

            var frequency = commandDefinition.SourceDeviceFrequency;
            Complex referenceZ = CommonDefinitions.DefaultNominalImpedanceZ0;
            var channel1 = DeviceUnderTest.FunctionChannel1(frequency, referenceZ, referenceZ);
            var channel2 = DeviceUnderTest.FunctionChannel2(frequency, referenceZ, referenceZ);
            // Example: channel1 = 1 and channel2 = 0.5 give ratio 0.5, passed on as about -6.02 dB
            // and 0 degrees. When channel1 is zero, channel2 itself is the ratio, so nothing is
            // divided by zero.
            var ratio = channel1 == Complex.Zero ? channel2 : channel2 / channel1;

            // The generator shares its last result, so the samples are changed on a copy.
            var samples = (Sample[])SamplesGenerator.GenerateSamples(commandDefinition, AdcSamplingRate,
                20 * Math.Log10(ratio.Magnitude), ratio.Phase * 180 / Math.PI).Clone();
            var channel1Factor = IsPowerOn ? channel1.Magnitude : 0;
            // Scaling channel 2 by the channel 1 magnitude as well keeps the generated channel 2
            // over channel 1 equal to the ratio. With the power off, both factors are 0 and only
            // noise remains.
            var channel2Factor = IsPowerOn ? (channel1 == Complex.Zero ? 1 : channel1.Magnitude) : 0;
            var noiseLevel = DeviceConfiguration.NoiseLevel;
            for (var i = 0; i < samples.Length; i++)
            {
                // The noise term lies in [-NoiseLevel, NoiseLevel); for example, NoiseLevel 0.01
                // moves a value by at most 0.01. It is drawn separately for each channel and each
                // sample.
                samples[i].Channel1 = samples[i].Channel1 * channel1Factor + noiseLevel * (2 * noise.NextDouble() - 1);
                samples[i].Channel2 = samples[i].Channel2 * channel2Factor + noiseLevel * (2 * noise.NextDouble() - 1);
            }

            Log.Write(() => $"{DemoDeviceResources.SamplesGenerated}: {samples.Length} @ {DeviceConfiguration.SerialNumber}", "Engine", LogLevel.Trace, this);
            return samples;
        }

        public void UpdateDeviceConfiguration(IDemoDeviceConfiguration deviceConfiguration)
        {
            // The cast throws InvalidCastException for a configuration of another type. The device
            // under test is chosen again because the new configuration may name another id.
            DeviceConfiguration = (TDeviceConfiguration)deviceConfiguration;
            SelectDeviceUnderTest();
        }

        public void SaveDevice()
        {
            // File.Create replaces an existing file of the same serial number.
            using var stream = File.Create(ConfigurationFile);
            new XmlSerializer(DeviceConfiguration.GetType()).Serialize(stream, DeviceConfiguration);
        }

        public void RemoveDeviceConfiguration()
        {
            File.Delete(ConfigurationFile);
            // The manager's entry is removed only after the file is deleted, so a failing delete
            // leaves it in place.
            manager?.AvailableDevices.Remove(DeviceConfiguration.SerialNumber);
        }

        public Dictionary<string, DeviceInformation> EnumerateDevices()
        {
            // Lists only the devices of this DeviceType, keyed by serial number; without a manager
            // the result is empty.
            return (manager?.AvailableDevices.Values ?? [])
                .Where(device => device.DeviceConfiguration.DeviceType == DeviceType)
                .ToDictionary(device => device.DeviceConfiguration.SerialNumber, device => DemoDeviceManager.CreateDeviceInformation(device, manager));
        }

        /// <summary>
        /// Selects the device under test of the configuration again.
        /// </summary>
        public void Init(string serialNumber = null) => SelectDeviceUnderTest();

        public void LogDeviceStatus(LogLevel logLevel)
        {
            Log.Write(() => $"{DeviceConfiguration.SerialNumber}: {nameof(IsPowerOn)} = {IsPowerOn}, DUT = {DeviceUnderTest?.DutConfiguration.DutConfigurationId}", "Hardware", logLevel, this);
        }

        public bool ResetDevice() => true;

        public void Close() => Engine = null;

        public void Open(IEngine<TDevice> engine) => Engine = engine;

        /// <summary>
        /// The samples are handed to the engine directly; there is no data stream to listen to.
        /// </summary>
        public IBufferListener<TDevice> CreateBufferListener() => throw new NotSupportedException();

        /// <summary>
        /// Resolves to the manager's folder, then the demo device directory, then serial number
        /// plus extension, for example "&lt;folder&gt;/&lt;dir&gt;/1234&lt;ext&gt;".
        /// </summary>
        private string ConfigurationFile => Path.Combine(manager.DemoDeviceFolderPath, CommonDemoDeviceDefinitions.DemoDeviceDirectory,
            DeviceConfiguration.SerialNumber + DeviceConfiguration.ConfigurationFileExtension);

        /// <summary>
        /// The device under test named in the configuration, or none (not connected).
        /// </summary>
        private void SelectDeviceUnderTest()
        {
            // A null id, an id that is not among AvailableDuts, or a null manager all lead to a
            // new NotConnectedDut.
            DeviceUnderTest = DeviceConfiguration.DutConfigurationId is { } id && manager?.AvailableDuts.TryGetValue(id, out var dut) == true
                ? dut
                : new NotConnectedDut(new NotConnectedDutConfiguration());
        }
    }
}
