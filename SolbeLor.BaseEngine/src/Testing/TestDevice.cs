/*
 * Describes one simulated device for the engine. Construction fixes its type and identifiers, and
 * EnumerateDevices reports exactly one device keyed by its serial number. Open stores the engine
 * the device is bound to, and CreateBufferListener returns a new listener on each call.
 * ResetDevice always reports success, while Init and Close do no work.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using System.Diagnostics.CodeAnalysis;
using static SolbeLor.BaseCommon.CommonDefinitions;
using static SolbeLor.Tools.Common.Helper.CommonExtensions;

namespace SolbeLor.BaseEngine.Testing
{
    [ExcludeFromCodeCoverage]
    internal class TestDevice : IDevice<TestDevice>
    {
        public TestDevice() : this(DeviceType.Unknown)
        {
            // Nothing to do.
        }

        public TestDevice(DeviceType deviceType, uint vendorId = 0, uint productId = 0)
        {
            this.DeviceType = deviceType;

            // A vendor id of 0 is replaced by 0x156D, the same value EnumerateDevices reports; any
            // other value is kept as passed.
            this.VendorId = vendorId == 0 ? 0x156Du : vendorId;
            this.ProductId = productId;
        }

        public DeviceType DeviceType { get; set; }
        public uint VendorId { get; set; }
        public uint ProductId { get; set; }
        public IEngine<TestDevice> Engine { get; set; }

        public Dictionary<string, DeviceInformation> EnumerateDevices()
        {
            // The enumerated entry is built anew on each call and does not depend on this
            // instance's DeviceType, VendorId or ProductId; its version is taken from the assembly
            // that defines TestDevice.
            DeviceInformation deviceInformation =
                new(
                    Bode100TestDeviceSerialNumber.TestEngineTicked(1),
                    BaseCommon.ResourceLibrary.Common.TestEngineName,
                    DeviceType.Unknown,
                    BaseCommon.Enumerations.DeviceConnectionType.LibUsbDotNet,
                    0x156Du,
                    0,
                    typeof(TestDevice).Assembly.GetName().Version,
                    null,
                    "-");

            // The key is the entry's own serial number, so a lookup by that serial returns this
            // single device.
            return new Dictionary<string, DeviceInformation>() { { deviceInformation.SerialNumber, deviceInformation } };
        }

        public void Open(IEngine<TestDevice> engine)
        {
            this.Engine = engine;
        }

        public void LogDeviceStatus(LogLevel logLevel)
        {
            // Ids are printed in hexadecimal, so a product id of 10 appears as 0xA.
            Log.Write(() => $"{"DeviceType"}: {DeviceType}, {"VendorId"}: 0x{VendorId:X}, {"ProductId"}: 0x{ProductId:X}",
                LogTags.Hardware, logLevel, this);
        }

        public bool ResetDevice()
        {
            return true;
        }

        public void Init(string? serialNumber = default)
        {
        }

        public IBufferListener<TestDevice> CreateBufferListener()
        {
            return new TestBufferListener();
        }

        public void Close()
        {
        }
    }
}
