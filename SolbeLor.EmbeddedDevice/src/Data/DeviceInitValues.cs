/*
 * Holds the Nz value that SetDeviceInitValuesCommand sends high byte first.
 */
namespace SolbeLor.EmbeddedDevice.Data
{
    public class DeviceInitValues
    {
        public ushort Nz { get; set; }
    }
}
