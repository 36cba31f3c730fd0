namespace SolbeLor.BaseCalibrator.Interfaces;

/// <summary>
/// Calibrator of a device whose calibration values are mapped by <typeparamref name="TMemoryMapping"/>.
/// </summary>
internal interface IDeviceCalibrator<out TMemoryMapping> where TMemoryMapping : IMemoryMapping
{
    TMemoryMapping MemoryMapping { get; }

    double SwitchoverFrequency { get; }
}
