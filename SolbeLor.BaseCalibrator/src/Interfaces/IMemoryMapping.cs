namespace SolbeLor.BaseCalibrator.Interfaces;

/// <summary>
/// Mapping of calibration values onto the calibration memory of a device.
/// </summary>
internal interface IMemoryMapping
{
    /// <summary> Initializes the memory collections from the calibration frequencies </summary>
    void Initialize();
}
