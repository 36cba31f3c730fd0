/*
 * Drives one StUsb4500 USB Power Delivery controller on I2C bus 2 at address 0x28 through a single
 * shared static instance. It writes and reads the chip's non-volatile memory and logs the
 * negotiated request: position, currents, voltage and power. The first use of any member runs the
 * static constructor's probe before any real access.
 */
using SolbeLor.Tools.Common.Logging;
using Iot.Device.Usb;
using System.Device.I2c;
using UnitsNet;
using UnitsNet.Units;
using Properties = SolbeLor.Embedded.Helper.Properties;

namespace SolbeLor.Embedded.BoardInit;

internal static class UsbPd
{
    private static readonly I2cConnectionSettings I2cSettings = new(2, 0x28);
    private static readonly StUsb4500 StUsb = new(I2cDevice.Create(I2cSettings));

    /// <summary>
    /// Static field initializers run before this body, so the device object already exists here.
    /// The first DeviceId read is made once, and any exception is caught and only logged at debug
    /// level. An exception left uncaught here would surface as a TypeInitializationException and
    /// make every later UsbPd call fail.
    /// </summary>
    static UsbPd()
    {
        // ACCESS MUST FAIL
        try
        {
            _ = StUsb.DeviceId;
        }
        catch
        {
            Log.Write(() => "First access to I2C failed (as expected).",
                LogLevel.Debug);
        }
    }

    /// <summary>
    /// Writes data to NVM of StUsb4500 and prints success.
    /// </summary>
    internal static void WriteNvmData(byte[] nvmData)
    {
        Log.Write(() => "Setting NV-Data of USB-PD chip to:");
        // The bytes are logged before the write, so the intended data is on record even if the
        // setter throws.
        PrintNvmData(nvmData);

        StUsb.NvmData = nvmData;

        Log.Write(() => "done.");
    }

    /// <summary>
    /// Reads NVM data from StUsb4500.
    /// </summary>
    internal static byte[] ReadNvmData()
    {
        Log.Write(() => "Reading NVM-data from USB-PD chip...");
        byte[] nvmData = StUsb.NvmData;
        Log.Write(() => "done.");

        return nvmData;
    }

    internal static void PrintStatus()
    {
        Log.Write(() => Properties.Resources.UsbPdCheck_HeaderRdo);
        RequestDataObject rdo = StUsb.RequestDataObject;
        PowerDeliveryObject[] deliverObjects = StUsb.SinkPowerDeliveryObjects;
        // Each object is rebuilt from its raw Value. When the result is not a FixedSupplyObject,
        // 'as' yields null and the line shows nothing after the label.
        foreach (PowerDeliveryObject deliveryObject in deliverObjects)
        {
            Log.Write(() => $"DeliveryObject voltage: {PowerDeliveryObject.CreateFromValue(deliveryObject.Value) as FixedSupplyObject}");
        }
        Log.Write(() => $"{Properties.Resources.UsbPdCheck_RequestedPosition}{rdo.ObjectPosition}");
        Log.Write(() => $"{Properties.Resources.UsbPdCheck_OperatingCurrent} {rdo.OperatingCurrent:0.##}");
        Log.Write(() => $"{Properties.Resources.UsbPdCheck_MaxCurrent} {rdo.MaximalCurrent:0.##}");
        Log.Write(() => $"{Properties.Resources.UsbPdCheck_UsbCommCapable} {rdo.UsbCommunicationsCapable}");
        Log.Write(() => $"{Properties.Resources.UsbPdCheck_CapabilityMissmatch} {rdo.CapabilityMismatch}");
        ElectricPotential voltage = StUsb.RequestedVoltage;
        Log.Write(() => $"{Properties.Resources.UsbPdCheck_RequestedVoltage} {voltage:0.##}");
        // Available power is the requested voltage in volts times the RDO's maximum current in
        // amperes; for example, 9 V and 3 A give 27 W.
        Log.Write(() => $"{Properties.Resources.UsbPdCheck_AvailablePower} {Power.FromWatts(voltage.Volts * rdo.MaximalCurrent.Amperes):0.##}{Environment.NewLine}");
    }

    /// <summary>
    /// Prints the first 40 bytes as five rows of eight, and bytes past index 39 are not shown. The
    /// data must hold at least 40 bytes, or the index access throws when a line is formatted.
    /// </summary>
    private static void PrintNvmData(byte[] data)
    {
        Log.Write(() => $"0x00: 0x{data[00]:X2} 0x{data[01]:X2} 0x{data[02]:X2} 0x{data[03]:X2} 0x{data[04]:X2} 0x{data[05]:X2} 0x{data[06]:X2} 0x{data[07]:X2}");
        Log.Write(() => $"0x08: 0x{data[08]:X2} 0x{data[09]:X2} 0x{data[10]:X2} 0x{data[11]:X2} 0x{data[12]:X2} 0x{data[13]:X2} 0x{data[14]:X2} 0x{data[15]:X2}");
        Log.Write(() => $"0x16: 0x{data[16]:X2} 0x{data[17]:X2} 0x{data[18]:X2} 0x{data[19]:X2} 0x{data[20]:X2} 0x{data[21]:X2} 0x{data[22]:X2} 0x{data[23]:X2}");
        Log.Write(() => $"0x24: 0x{data[24]:X2} 0x{data[25]:X2} 0x{data[26]:X2} 0x{data[27]:X2} 0x{data[28]:X2} 0x{data[29]:X2} 0x{data[30]:X2} 0x{data[31]:X2}");
        Log.Write(() => $"0x32: 0x{data[32]:X2} 0x{data[33]:X2} 0x{data[34]:X2} 0x{data[35]:X2} 0x{data[36]:X2} 0x{data[37]:X2} 0x{data[38]:X2} 0x{data[39]:X2}{Environment.NewLine}");
    }
}
