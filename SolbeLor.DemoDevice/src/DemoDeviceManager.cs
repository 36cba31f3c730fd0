using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.DemoDevice.DuTs;
using SolbeLor.DemoDevice.DuTs.Configurations;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.DemoDevice
{
    /// <summary>
    /// Loads the simulated devices and devices under test from their folders: a device is a file
    /// named by its serial number in the DemoDevices folder, a device under test a file named by its
    /// id in the DUTs folder; the file extension tells the type.
    /// </summary>
    internal class DemoDeviceManager : IDemoDeviceManager
    {
        static DemoDeviceManager()
        {
            // The device types register their factories in their static constructors.
            Type[] types;
            try
            {
                types = typeof(DemoDeviceManager).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exp)
            {
                types = exp.Types.OfType<Type>().ToArray();
            }

            foreach (var type in types.Where(t => !t.IsAbstract && !t.ContainsGenericParameters && t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDemoDevice<,>))))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }

        /// <summary>
        /// Reader and constructor of each device type, by file extension.
        /// </summary>
        internal static ConcurrentDictionary<string, (XmlSerializer Serializer, Func<IDemoDeviceConfiguration, IDemoDeviceManager, IDemoDevice<IDemoDeviceConfiguration>> Create)> DeviceFactories { get; } = new();

        /// <summary>
        /// Reader and constructor of each type of device under test, by file extension.
        /// </summary>
        internal static ConcurrentDictionary<string, (XmlSerializer Serializer, Func<IDutConfiguration, IDeviceUnderTest<IDutConfiguration>> Create)> DutFactories { get; } = new()
        {
            [CommonDemoDeviceDefinitions.OnePortDuTExtension] = (new XmlSerializer(typeof(OnePortDutConfiguration)), c => new OnePortDut((OnePortDutConfiguration)c)),
        };

        public string DemoDeviceFolderPath { get; } = Path.Combine(DirectoryHelper.CommonApplicationDataFolder, CommonPathDefinitions.CommonAppDataFolder, CommonPathDefinitions.CommonBodeFolder);

        public ObservableDictionary<string, IDemoDevice<IDemoDeviceConfiguration>> AvailableDevices { get; } = new();

        public ObservableDictionary<string, IDeviceUnderTest<IDutConfiguration>> AvailableDuts { get; } = new();

        public GlobalEvent<DeviceInformation> DeviceAdded { get; } = new(nameof(DemoDeviceManager));

        public GlobalEvent<(DeviceInformation, RemoveType)> DeviceRemoved { get; } = new(nameof(DemoDeviceManager));

        internal static DeviceInformation CreateDeviceInformation(IDemoDevice<IDemoDeviceConfiguration> device, IDemoDeviceManager manager)
        {
            var configuration = device.DeviceConfiguration;
            var information = new DeviceInformation(configuration.SerialNumber, configuration.Name, configuration.DeviceType, device.Connection,
                device.VendorId, configuration.ProductID, typeof(DemoDeviceManager).Assembly.GetName().Version);
            information.AdditionalData.Add(manager);
            return information;
        }

        /// <summary>
        /// Reads the folders again; devices that appeared raise DeviceAdded, devices whose file is
        /// gone raise DeviceRemoved.
        /// </summary>
        /// <returns>The devices by serial number.</returns>
        public Dictionary<string, DeviceInformation> QueryAvailableDevices()
        {
            // The device families query at the same time; the dictionaries take one query at a time.
            lock (AvailableDevices)
            {
                foreach (var (id, (extension, dutConfiguration)) in Load(CommonDemoDeviceDefinitions.DuTDirectory, DutFactories.ToDictionary(f => f.Key, f => f.Value.Serializer)))
                {
                    if (!AvailableDuts.ContainsKey(id))
                    {
                        var dut = DutFactories[extension].Create((IDutConfiguration)dutConfiguration);
                        dut.DemoDeviceManager = this;
                        AvailableDuts[id] = dut;
                    }
                }

                var files = Load(CommonDemoDeviceDefinitions.DemoDeviceDirectory, DeviceFactories.ToDictionary(f => f.Key, f => f.Value.Serializer));
                foreach (var serialNumber in AvailableDevices.Keys.Except(files.Keys).ToList())
                {
                    var device = AvailableDevices[serialNumber];
                    AvailableDevices.Remove(serialNumber);
                    DeviceRemoved.Raise(this, (CreateDeviceInformation(device, this), RemoveType.Removed));
                }

                foreach (var (serialNumber, (extension, configuration)) in files.Where(f => !AvailableDevices.ContainsKey(f.Key)))
                {
                    var device = DeviceFactories[extension].Create((IDemoDeviceConfiguration)configuration, this);
                    AvailableDevices[serialNumber] = device;
                    DeviceAdded.Raise(this, CreateDeviceInformation(device, this));
                }

                return AvailableDevices.Values.ToDictionary(d => d.DeviceConfiguration.SerialNumber, d => CreateDeviceInformation(d, this));
            }
        }

        public IDemoDeviceConfiguration LoadDemoDeviceConfiguration(string serialNumber) =>
            Load(CommonDemoDeviceDefinitions.DemoDeviceDirectory, DeviceFactories.ToDictionary(f => f.Key, f => f.Value.Serializer))
                .TryGetValue(serialNumber, out var file) ? (IDemoDeviceConfiguration)file.Configuration : null;

        public IDutConfiguration LoadDutConfiguration(string dutId) =>
            Load(CommonDemoDeviceDefinitions.DuTDirectory, DutFactories.ToDictionary(f => f.Key, f => f.Value.Serializer))
                .TryGetValue(dutId, out var file) ? (IDutConfiguration)file.Configuration : null;

        /// <summary>
        /// Reads the files of a folder whose extension has a reader; a file that cannot be read is
        /// logged and left out.
        /// </summary>
        /// <returns>The extension and configuration of each file, by file name without extension.</returns>
        private Dictionary<string, (string Extension, object Configuration)> Load(string folder, Dictionary<string, XmlSerializer> serializers)
        {
            var result = new Dictionary<string, (string, object)>();
            var path = Path.Combine(DemoDeviceFolderPath, folder);
            if (!Directory.Exists(path))
            {
                return result;
            }

            foreach (var file in Directory.EnumerateFiles(path))
            {
                var extension = Path.GetExtension(file);
                if (!serializers.TryGetValue(extension, out var serializer))
                {
                    continue;
                }

                try
                {
                    using var stream = File.OpenRead(file);
                    result[Path.GetFileNameWithoutExtension(file)] = (extension, serializer.Deserialize(stream));
                }
                catch (Exception exp) when (exp is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    Log.Write(() => $"{DemoDeviceResources.InvalidFileInsideDemoDevicesFolder}: {file}", "Engine", LogLevel.Warning, this, exp);
                }
            }

            return result;
        }
    }
}
