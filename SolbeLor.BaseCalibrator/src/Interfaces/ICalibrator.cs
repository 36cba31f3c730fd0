using System;
using System.Collections.Generic;
using System.Numerics;
using SolbeLor.BaseCalibrator.MemoryMapping;
using SolbeLor.BaseCalibrator.ReferenceStandards;
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.BaseCalibrator.Interfaces;

/// <summary>
/// Factory calibration of one instrument: each step measures the deviation of a part from its
/// nominal value and keeps it in <see cref="Results"/>, which the store steps write to the device.
/// A step that a device does not have throws <see cref="NotSupportedException"/>.
/// </summary>
internal interface ICalibrator : IDisposable
{
    /// <summary> Calibration values found so far, mapped as the device stores them </summary>
    MemoryMappingBase Results { get; }

    /// <summary> Low-level tests of the single board </summary>
    ISingleBoardTest SingleBoardTest { get; }

    /// <summary> Reference standard of the impedance calibration </summary>
    IReferenceStandard ImpedanceReferenceStandard { get; set; }

    /// <summary> Raised when a step ends, with whether it succeeded </summary>
    event EventHandler<FlashCalibrationDoneEventArgs> CalibrationPerformed;

    int HardwareRevision { get; }

    string SerialNumber { get; }

    string BoardSerialNumber { get; }

    /// <summary> Default calibration memory of the hardware revision </summary>
    byte[] ReadDefaultMemory(uint? deviceRevision);

    (uint Frequency, uint DutyCycle) GetTriggerInputState();

    void SetTriggerOutput(uint frequency, uint dutyCycle);

    /// <summary> Reads the calibration values from the device </summary>
    void ReadFlash();

    /// <summary> Writes the calibration values to the device </summary>
    void WriteFlash();

    /// <summary> Writes the calibration values to a file </summary>
    void WriteFile(string fileName);

    double PerformDDSClockFrequencyMeasurement(double frequency, double voltage);

    double PerformADCClockFrequencyMeasurement(double frequency, double measuredFrequency, double voltage);

    void PerformClockFrequencyCalibration(double actualFrequency, double measuredFrequency, double? adcDeviation);

    void PerformSourceAttenuatorCalibration(double frequency = 1000);

    void PerformSourcePowerMeasurement(bool? minPower, double frequency = 1000);

    void PerformSourcePowerMeasurement(double frequency, double attenuator1, double attenuator2, bool isSourceOn = true);

    void PerformSourcePowerMeasurement(double sourceLevel, double frequency = 1000);

    void PerformSourcePowerCalibration(double minPower, double maxPower);

    /// <summary> Offsets of the detector, the mixer and the audio path, each as (channel 1, channel 2) </summary>
    List<Tuple<double, double>> PerformOffsetCalibration();

    (int ch1Offset, int ch2Offset) PerformDetectorOffsetCalibration();

    void PerformAttenuatorCalibration(bool internalPath = false);

    void PerformInputAttenuatorCalibration(bool internalPath = false);

    void PerformDirectPathAttenuatorCalibration();

    void PerformGainPhaseCalibration(bool printCalibrationInformation = false, Func<double, Complex> getCalibrationValues = null);

    void PerformGainPhaseInternalCalibration(bool printCalibrationInformation, Func<double, Complex> getCalibrationValues = null);

    Dictionary<Channel, double> PerformAcInputTimeMeasurement(double measureFrequency = 5.0);

    Dictionary<Channel, Tuple<double, double>> MeasureInternalCalReferenceVoltage();

    double MeasureExternalCalReferenceVoltage(Channel channel);

    double MeasureAfChannelGain(Channel channel, double frequency, bool useOwnSource = false);

    double MeasureRfChannelGain(Channel channel, double frequency, bool useOwnSource = false);

    ((double Channel1, double Channel2) External, (double Channel1, double Channel2) Internal) PerformCalculateConversionFactor(
        MeasurementAlgorithm algorithm, double levelSource, double levelCh1, double levelCh2, double frequency, params double[] sourceOptions);

    ((double Channel1, double Channel2) External, (double Channel1, double Channel2) Internal) PerformCalculateFrequencyResponseValue(
        double levelSource, double levelCh1, double levelCh2, double frequency, params double[] sourceOptions);

    void PerformDcCalibration(double frequency, uint nZ);

    void PerformDcCalibrationFineAdjustment(double frequency, uint nZ);

    ushort MeasureDcCalibrationOffset(double frequency);
}
