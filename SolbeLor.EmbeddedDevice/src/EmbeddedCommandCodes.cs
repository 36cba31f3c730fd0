namespace SolbeLor.EmbeddedDevice;

/// <summary>
/// First byte of a command to the embedded device: codes below 0x10 go to the measurement channel,
/// the others to the status channel (the CommandType of each command class).
/// </summary>
internal enum EmbeddedCommandCodes : byte
{
    StartMeasurement = 0x01,
    SetMeasurementResetState = 0x02,
    ReadMeasurementData = 0x03,
    SetLed = 0x11,
    GetStatus = 0x12,
    SetHardwareResetState = 0x13,
    SetSourceOffset = 0x14,
    GetSourceLevel = 0x15,
    GetFrequencyCorrection = 0x16,
    ReadErrorRegister = 0x17,
    SetDeviceInitValues = 0x18,
    SetTriggerOutConfiguration = 0x20,
    SetTriggerInputConfiguration = 0x21,
    GetTriggerInputState = 0x22,
    GetVersionString = 0xFF,
}
