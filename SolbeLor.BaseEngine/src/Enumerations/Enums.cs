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
        KeepAliveTimeout,

        // Other names of the same states, as the parts call them.
        Remove = Removing,
        Exit = Removed,
        UsbDetached = Removed,
        Expired = KeepAliveTimeout
    }


    public enum FirmwareErrorCode
    {
        NoDeviceConnected,
        FirmwareDownloadComplete,
        Success,
        FirmwareDownloadFailed,
        WrongFirmwareFile,
        Canceled,
        ProgrammingDeviceError,
        Timeout,
        FpgaIsNotResponding,
        FirmwareIsAlreadyThere,
        EngineErrorFirmwareCopyFailed,
        EngineErrorHexReadFailed,
        EngineErrorUsbHandoffFailed,
        NotSupportedDeviceType,
        ArgumentNull,

        /// <summary>Programmed; the download is to be verified by CheckFirmwareDownload.</summary>
        ShouldVerify,

        // Other names of the same results, as the device families report them.
        Ok = Success,
        NoError = Success,
        Ready = Success,
        FirmwareProgramOk = Success,
        EngineAlreadyInUsbExecutionMode = Success,
        SUCCESS_SKIPPED = Success,
        EngineSuccess = ShouldVerify,
        CanceledByUser = Canceled,
        ABORTED = Canceled,
        UpdateAborted = Canceled,
        ProgrammingAborted = Canceled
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
        PurgeByPurging = 1,
        Read = PurgeByReading,
        UsePurgeMethod = PurgeByPurging
    }
}
