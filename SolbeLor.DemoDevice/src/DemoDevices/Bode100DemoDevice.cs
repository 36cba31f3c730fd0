/*
 * Emulates a Bode100 device that is described by an XML configuration file. The static constructor
 * registers a deserializer and a factory with DemoDeviceManager under the configuration's file
 * extension. Each new instance builds its calibration through the static DeviceCalibrationFactory
 * delegate. Sample generation updates the source power state from each command, then hands off to
 * the shared base logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.DemoDevice.DemoDevices.Configurations;
using SolbeLor.DemoDevice.FileResources;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.DemoDevice.DemoDevices
{
    internal class Bode100DemoDevice : DemoDeviceBase<Bode100DemoDeviceConfiguration, Bode100DemoDevice>
    {
        /// <summary>
        /// Must be assigned before any instance is constructed, because the constructor invokes it
        /// directly.
        /// </summary>
        public static DeviceCalibrationFactoryDelegate DeviceCalibrationFactory { get; set; }

        public override DeviceType DeviceType => DeviceType.Bode100;

        public override uint ProductId => 53264;

        public override IDeviceCalibration DeviceCalibration { get; protected set; }

        /// <summary>
        /// Derived from the calibration's fQ; for example, an fQ of 256000 gives 1000.
        /// </summary>
        protected override double AdcSamplingRate => DeviceCalibration.fQ / 256;

        static Bode100DemoDevice()
        {
            // TryAdd keeps an existing entry, so a second registration under the same extension is
            // ignored.
            DemoDeviceManager.DeviceFactories.TryAdd(
                Bode100DemoDeviceConfiguration.FileExtension,
                (new XmlSerializer(typeof(Bode100DemoDeviceConfiguration)),
                    (i, m) => new Bode100DemoDevice(i as Bode100DemoDeviceConfiguration, m)));
        }

        public Bode100DemoDevice(Bode100DemoDeviceConfiguration configuration, IDemoDeviceManager manager) : base(
            configuration, manager)
        {
            // Built from the shared embedded demo calibration bytes plus this configuration's
            // serial number.
            DeviceCalibration =
                DeviceCalibrationFactory(Files.CalibrationDemoDevice.AsSpan(), configuration.SerialNumber);
        }

        public static Dictionary<string, DeviceInformation> QueryAvailableDevices(DemoDeviceManager manager)
        {
            // Narrows the manager's full device list to Bode100 entries and keeps their original
            // keys.
            return manager.QueryAvailableDevices()
                .Where(availableDevice => availableDevice.Value.Type == DeviceType.Bode100)
                .ToDictionary(availableDevice => availableDevice.Key, availableDevice => availableDevice.Value);
        }
        
        public override Sample[] GenerateSamples(ICommandDefinition commandDefinition)
        {
            var bode100CommandDefinition = commandDefinition as IUsbChipCommandDefinition;
            // A command that is null, or is not an IUsbChipCommandDefinition, counts as power off.
            var isPowerOn = bode100CommandDefinition != null && bode100CommandDefinition.DdsPowerOn;
            // Logs only when the state changes, so repeated commands with the same flag add no log
            // entries.
            if (IsPowerOn != isPowerOn)
            {
                Log.Write(() => $"{LogMessages.TurningSourceOn}: {isPowerOn}");
                IsPowerOn = isPowerOn;
            }

            return base.GenerateSamples(commandDefinition);
        }

        public delegate IDeviceCalibration DeviceCalibrationFactoryDelegate(
            System.Span<byte> flash,
            string serialNumber
        );
    }
}
