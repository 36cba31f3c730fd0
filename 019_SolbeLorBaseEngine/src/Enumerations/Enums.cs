using System;

namespace SolbeLor.BaseEngine.Enumerations
{
    /// <summary>
    /// States of a device removal, including a removal caused by a keep-alive timeout.
    /// </summary>
    public enum RemoveType
    {
        Removing,
        Removed,
        KeepAliveTimeout
    }


    public enum FirmwareErrorCode
    {
        NoDeviceConnected,
        FirmwareDownloadComplete,
        Success,
        FirmwareDownloadFailed,
        WrongFirmwareFile,
        Canceled
    }

    /// <summary>
    /// Bit flags for the source attenuator steps; OR them for combined attenuation, 5|10|20 giving
    /// 35 dB.
    /// </summary>
    [Flags]
    public enum SourceAttenuator : ushort
    {
        NoAttenuation = 0,
        dB5 = 0x0001,
        dB10 = 0x0002,
        dB20 = 0x0004
    }

    internal enum PurgeMode
    {
        PurgeByReading = 0,
        PurgeByPurging = 1
    }
}
