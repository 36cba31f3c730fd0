/*
 * Shared USB configuration and interface index constants for the device.
 */
namespace SolbeLor.LibUsbDevice;

internal static class CommonDeviceDefinitions
{
	public const int ConfigIndex = 1;
	public const int InterfaceIndex = 0;
}
