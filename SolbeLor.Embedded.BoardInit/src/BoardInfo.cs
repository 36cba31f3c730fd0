/*
 * Writes a block of board identity lines to the log: a header, then one line each for software
 * version, serial number, hostname, device type, management port, USB gadget string, kernel
 * version and /proc version. Each value comes from a static getter, and most lines also show the
 * path constant passed to the same format string.
 */
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Properties;
using SolbeLor.Tools.Common.Logging;
using System.Runtime;
using static SolbeLor.Embedded.Helper.DeviceInformation;

namespace SolbeLor.Embedded.BoardInit;

internal static class BoardInfo
{
    /// <summary>
    /// Shows the BODE version.
    /// </summary>
    internal static void ShowVersion()
    {
        Log.Write(() => Resources.BoardInfo_Header);
        Log.Write(() => string.Format(Resources.BoardInfo_SoftwareVersion, CommonBodeDefinitions.ImageVersionFile, GetSoftwareVersion()));
        Log.Write(() => string.Format(Resources.BoardInfo_SerialNumber, CommonBodeDefinitions.SerialNumberFile, GetSerialNumber()));
        // Hostname has no path constant, so the literal "from System" fills the source slot of the
        // format string.
        Log.Write(() => string.Format(Resources.BoardInfo_Hostname, "from System", GetHostname()));
        Log.Write(() => string.Format(Resources.BoardInfo_DeviceType, CommonBodeDefinitions.DeviceTypeFile, GetBoardDeviceTypeFriendlyName()));
        Log.Write(() => string.Format(Resources.BoardInfo_ManagementPort, CommonBodeDefinitions.ManagementPortFile, GetManagementPort()));
        Log.Write(() => string.Format(Resources.BoardInfo_UsbNet, CommonBodeDefinitions.PathToUsbNetSerialnumber, GetUsbGadgetStringFromFile()));
        Log.Write(() => string.Format(Resources.BoardInfo_KernelVersionHeader, GetKernelVersion()));
        Log.Write(() => string.Format(Resources.BoardInfo_ProcVersionHeader, GetProcVersion()));
    }
}
