/*
 * Turns the front-end settings of an FRAnalyzerReadOnlyDeviceConfiguration, along with the
 * frequency setup, into switch flags on an FRAnalyzerCommandDefinition for one measurement task.
 * UpdateCommandDefinition runs the checks first, sets every flag, and stores the finished
 * definition at the end.
 */
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.FRAnalyzer.Engine;
using System;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseCommon.ResourceLibrary;

namespace SolbeLor.FRAnalyzer.MidLayer;

internal class FRAnalyzerMeasurementTask : MeasurementTask
{
    /// <summary>
    /// Throws ArgumentException if the device configuration is of another type. An existing
    /// FRAnalyzerCommandDefinition is reused, so hardwareRevision only matters when a new one has
    /// to be created.
    /// </summary>
    public override void UpdateCommandDefinition(int hardwareRevision)
    {
        if (DeviceConfiguration is not FRAnalyzerReadOnlyDeviceConfiguration deviceConfiguration)
        {
            throw new ArgumentException(Exceptions.DeviceConfigurationNotFRAnalyzerConfiguration);
        }

        var definition = Definition as FRAnalyzerCommandDefinition ?? new FRAnalyzerCommandDefinition(hardwareRevision);
        // Each attenuation value turns on a set of switches, traced from the three expressions for
        // the 10dB1, 10dB2 and 20dB flags. dB0 turns none on, dB11 only 10dB1, dB20 10dB1 and
        // 10dB2, dB20Alternative only 20dB, dB30 10dB2 and 20dB, and dB40 all three. Any value not
        // named in these expressions turns on only 10dB2.
        definition.Channel1Attenuator10dB1 = deviceConfiguration.Attenuation[Channel.Channel1] == Attenuation.dB20 ||
                                        deviceConfiguration.Attenuation[Channel.Channel1] == Attenuation.dB40 ||
                                        deviceConfiguration.Attenuation[Channel.Channel1] == Attenuation.dB11;
        definition.Channel1Attenuator10dB2 = deviceConfiguration.Attenuation[Channel.Channel1] != Attenuation.dB0 &&
                                        deviceConfiguration.Attenuation[Channel.Channel1] != Attenuation.dB11 &&
                                        deviceConfiguration.Attenuation[Channel.Channel1] != Attenuation.dB20Alternative;
        definition.Channel1Attenuator20dB = deviceConfiguration.Attenuation[Channel.Channel1] == Attenuation.dB30 ||
                                       deviceConfiguration.Attenuation[Channel.Channel1] == Attenuation.dB40 ||
                                       deviceConfiguration.Attenuation[Channel.Channel1] == Attenuation.dB20Alternative;
        definition.Channel1Resistor50Ohm = deviceConfiguration.Termination[Channel.Channel1] == Termination.Ohm50;
        // Channel 2 uses the same attenuation-to-switch mapping as channel 1.
        definition.Channel2Attenuator10dB1 = deviceConfiguration.Attenuation[Channel.Channel2] == Attenuation.dB20 ||
                                        deviceConfiguration.Attenuation[Channel.Channel2] == Attenuation.dB40 ||
                                        deviceConfiguration.Attenuation[Channel.Channel2] == Attenuation.dB11;
        definition.Channel2Attenuator10dB2 = deviceConfiguration.Attenuation[Channel.Channel2] != Attenuation.dB0 &&
                                        deviceConfiguration.Attenuation[Channel.Channel2] != Attenuation.dB11 &&
                                        deviceConfiguration.Attenuation[Channel.Channel2] != Attenuation.dB20Alternative;
        definition.Channel2Attenuator20dB = deviceConfiguration.Attenuation[Channel.Channel2] == Attenuation.dB30 ||
                                       deviceConfiguration.Attenuation[Channel.Channel2] == Attenuation.dB40 ||
                                       deviceConfiguration.Attenuation[Channel.Channel2] == Attenuation.dB20Alternative;
        definition.Channel2Resistor50Ohm = deviceConfiguration.Termination[Channel.Channel2] == Termination.Ohm50;
        definition.DdsPowerOn = deviceConfiguration.DdsPowerOn;
        // RF measurement is on only for the Heterodyne algorithm.
        definition.MeasureRFSignals = FrequencyConfiguration.Algorithm == MeasurementAlgorithm.Heterodyne;
        definition.IntermediateFrequency = FrequencyConfiguration.IntermediateFrequency;
        // This is a direct cast, so it throws InvalidCastException if MeasurementSuite does not
        // implement IMeasurementSuiteBase.
        MeasurementModeCalibrationConfiguration = ((IMeasurementSuiteBase)MeasurementSuite).MeasurementModeCalibrationConfiguration;
        // Assigned last, after every flag is set.
        Definition = definition;
    }
}
