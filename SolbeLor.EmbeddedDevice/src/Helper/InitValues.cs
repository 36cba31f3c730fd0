using SolbeLor.EmbeddedDevice.Data;

namespace SolbeLor.EmbeddedDevice.Helper;

/// <summary>
/// Nz starts at 2048 unless it is set at initialisation, and LedData always starts as a fresh
/// instance.
/// </summary>
[Serializable]
public class InitValues
{
    /// <summary>
    ///     Sets the initial value of the Nz parameter.
    /// </summary>
    public ushort Nz { get; init; } = 2048;

    /// <summary>
    ///     Sets the initial LED state.
    /// </summary>
    public LedData LedData { get; } = new();
}
