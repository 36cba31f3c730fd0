/*
 * Reads the LED settings from the device by sending a status command while holding a global
 * single-instance lock for this device.
 */
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper;
using SolbeLor.EmbeddedDevice;
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Manager.Items;

namespace SolbeLor.Embedded.SystemConfiguration.Settings;

internal static class LedConfiguration
{
    internal static LedSettings Read()
    {
        var deviceItem = new DeviceItem(DeviceType.Bode500, DeviceInformation.GetSerialNumber());
        // The lock is keyed by device type and serial number; if it cannot be taken, an
        // InvalidOperationException is thrown before the device is touched.
        if (!SingleGlobalInstance.TryCreate(out var singleInstance, deviceItem))
            throw new InvalidOperationException(nameof(SingleGlobalInstance));

        // Disposing the instance releases the lock once the LED data is read.
        using (singleInstance)
        {
            var embeddedDevice = new Bode500R1Device();
            embeddedDevice.Init();
            var result = embeddedDevice.WriteCommand(new GetStatusCommand());
            var ledSettings = new LedSettings(result.LedData);

            return ledSettings;
        }
    }
}
