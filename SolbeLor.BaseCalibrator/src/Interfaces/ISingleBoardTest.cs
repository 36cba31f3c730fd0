/*
 * Declares the low-level access a calibrator reaches through ICalibrator.SingleBoardTest.
 * Properties of the device configuration and command definition are written or read by name, each
 * call reporting success. Alongside are getters and setters of output level, source and local
 * oscillator frequency, trigger and engine commands.
 */
using System.Threading;

namespace SolbeLor.BaseCalibrator.Interfaces;

/// <summary>
/// Single-board tests: the command definition and device configuration are set field by field and
/// sent to the engine directly, below the measurement layer.
/// </summary>
internal interface ISingleBoardTest
{
    /// <summary>
    /// Writes the value to the property of that name; the returned flag reports whether that
    /// worked.
    /// </summary>
    bool ApplyDeviceConfigurationValue(string propertyName, object propertyValue);

    bool ApplyCommandDefinitionValue(string propertyName, object propertyValue);

    (T Value, bool Success) ReadDeviceConfigurationValue<T>(string propertyName);

    (T Value, bool Success) ReadCommandDefinitionValue<T>(string propertyName);

    void SetToDefault();

    void SetOutputLevelVpp(double voltagePeakPeak);

    double GetOutputLevelVpp();

    void SetOutputLevelDBm(double dBm);

    double GetOutputLevelDBm();

    void SetLocalOscillatorFrequency(double frequency);

    double GetLocalOscillatorFrequency();

    void SetSourceFrequency(double frequency);

    double GetSourceFrequency();

    int MeasureFrequencyReferenceInputState();

    void SetSourceOffset(ushort[] offsets);

    void SendEngineCommand(int commandTime, CancellationToken cancellationToken);

    void SendEngineHardwareReset();

    void WriteDefaultDeviceCalibration(uint deviceRevision);

    (ushort InA, ushort InB, ushort InR) MeasureLevels();

    uint GetTriggerInputFrequency();

    uint GetTriggerInputDutyCycle();

    /// <summary>
    /// Takes frequency and duty cycle as double, while ICalibrator.SetTriggerOutput takes them as
    /// uint.
    /// </summary>
    void SetTriggerOutput(double frequency, double dutyCycle);
}
