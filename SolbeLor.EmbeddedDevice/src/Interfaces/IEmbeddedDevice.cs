using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.EmbeddedDevice.Helper;

namespace SolbeLor.EmbeddedDevice.Interfaces
{
    /// <summary>
    /// Contract for the embedded device: firmware, reset, LED, calibration data and measurement
    /// streaming.
    /// </summary>
    internal interface IEmbeddedDevice : IDevice, IDisposable
    {
        /// <summary>
        /// Serial number of device
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// Check if device programmed
        /// </summary>
        bool IsProgrammed { get; }

        /// <summary>
        /// Current location device RTC time
        /// </summary>
        DateTimeOffset RtcDateTime { get; }

        /// <summary>
        /// Device Initialize Values
        /// </summary>
        InitValues InitValues { get; set; }
        /// <summary>
        /// Return if hardware process completed and data ready
        /// </summary>
        bool IsDataReady { get; }

        /// <summary>
        /// Raised when hardware processing has finished; IsDataReady gives the same state for
        /// polling.
        /// </summary>
        event EventHandler DataReady;
        /// <summary>
        /// program firm ware to device
        /// </summary>
        /// <param name="statusCallback">report progress callback</param>
        /// <param name="fileName">optional firmware file</param>
        FirmwareErrorCode ProgramEngine(Action<double> statusCallback, string? fileName = null);

        /// <summary>
        /// Check firmware download after reboot
        /// </summary>
        FirmwareErrorCode CheckFirmwareDownload();

        /// <summary>
        /// Reset device
        /// </summary>
        bool Reset();
        /// <summary>
        /// Write measurement data to device
        /// </summary>
        bool WriteMeasurement(ReadOnlySpan<byte> data);
        /// <summary>
        /// Write command and return command specific result
        /// </summary>
        TStatusResult WriteCommand<TStatusResult>(IStatusCommand<TStatusResult> command) where TStatusResult : IStatusResult;

        /// <summary>
        /// Read measurement data from device
        /// </summary>
        Task<int> ReadMeasurementDataAsync(Memory<byte> buffer, CancellationToken cancellationToken);
        /// <summary>
        /// Read device calibration data from device
        /// </summary>
        ReadOnlySpan<byte> ReadCalibrationData();
        /// <summary>
        /// Write data as device calibration data
        /// </summary>
        bool WriteCalibrationData(ReadOnlySpan<byte> data);
        /// <summary>
        /// Send init values to device
        /// </summary>
        bool SendInitValues();

        /// <summary>
        /// The on and off times are bytes, so each ranges from 0 to 255; the defaults keep the LED
        /// on.
        /// </summary>
        bool UpdateLed(byte onTime = 255, byte offTime = 0);
    }
}
