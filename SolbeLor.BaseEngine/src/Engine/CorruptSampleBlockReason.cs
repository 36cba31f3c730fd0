namespace SolbeLor.BaseEngine.Engine;

/// <summary>
/// Reasons for a corrupt sample block, as distinct bit values.
/// </summary>
public enum CorruptSampleBlockReason
{
    Unknown = 0x00000000,
    AdcFiFoOverflow = 0x00000001,
    SlaveFiFoOverflow = 0x00000002,
    SlaveFiFoNotSynchronized = 0x00000004,
    CommandFiFoOverflow = 0x00000008,
    InvalidCommandRaised = 0x00000100,
    DataIndexMismatch = 0x00000200,
    PackageNotReceived = 0x00000400,
    WrongOrder = 0x00000800,
    InvalidTask = 0x00001000,
    DeviceConnectionLost = 0x00002000,

    /// <summary>
    /// A ground loop was found; the measurement suite recalculates its corrections (SolbeLor.BaseMidLayer).
    /// </summary>
    GroundLoopDetected = 0x00004000,

    // Other names of the same reasons, as the devices report them.
    InvalidCommand = InvalidCommandRaised,
    DataFiFoOverflow = AdcFiFoOverflow,
}
