/*
 * An immutable device configuration that adds the DdsPowerOn flag to the base read-only
 * configuration. It has three constructors. The first snapshots a mutable
 * FRAnalyzerDeviceConfiguration, with optional overrides for frequency, source level, bandwidth
 * and attenuation. The second copies an existing instance. The third takes every value explicitly.
 * Each constructor passes the shared settings to the base class and sets DdsPowerOn itself. Clone
 * relies on the copy constructor.
 */
using System.Collections.Generic;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.FRAnalyzer.MidLayer;

internal class FRAnalyzerReadOnlyDeviceConfiguration : ReadOnlyDeviceConfiguration
{
    /// <summary>
    /// Read by FRAnalyzerMeasurementTask when it sets the command definition's DDS power flag.
    /// </summary>
    public bool DdsPowerOn { get; private set; }

    /// <summary>
    /// Returns the class name as the type identifier.
    /// </summary>
    protected internal override string Type => nameof(FRAnalyzerReadOnlyDeviceConfiguration);

    /// <summary>
    /// The overrides are passed to the base constructor and are null unless given. DdsPowerOn
    /// always comes from the source configuration.
    /// </summary>
    public FRAnalyzerReadOnlyDeviceConfiguration(
        FRAnalyzerDeviceConfiguration configuration,
        double? frequency = null,
        double? sourceLevel = null,
        ReceiverBandwidth? bandwidth = null,
        IReadOnlyDictionary<Channel, Attenuation> attenuation = null) :
        base(configuration, frequency,sourceLevel, bandwidth, attenuation)
    {
        DdsPowerOn = configuration.DdsPowerOn;
    }

    /// <summary>
    /// The copy constructor carries DdsPowerOn across, so clones keep the flag.
    /// </summary>
    public FRAnalyzerReadOnlyDeviceConfiguration(FRAnalyzerReadOnlyDeviceConfiguration configuration) : base(configuration)
    {
        DdsPowerOn = configuration.DdsPowerOn;
    }

    public FRAnalyzerReadOnlyDeviceConfiguration(
        double sourceLevel,
        double frequency,
        ReceiverBandwidth bandwidth,
        IReadOnlyDictionary<Channel, Termination> termination,
        IReadOnlyDictionary<Channel, Attenuation> attenuation,
        double dutDelay,
        bool disableOverflowDetection,
        CalibrationMeasurement calibrationMeasurement,
        CalibrationType? calibrationType,
        bool ddsPowerOn,
        double hardwareSettlingTimeFactor,
        double filterPeriods,
        double transientFactor,
        double detectorTimeFactor) : base(sourceLevel, frequency, bandwidth, termination, attenuation, dutDelay, disableOverflowDetection, calibrationMeasurement, calibrationType, hardwareSettlingTimeFactor, filterPeriods, transientFactor, detectorTimeFactor)
    {
        DdsPowerOn = ddsPowerOn;
    }

    /// <inheritdoc />
    public override IReadOnlyDeviceConfiguration Clone()
    {
        // Returns a new instance built by the copy constructor, so DdsPowerOn is kept.
        return new FRAnalyzerReadOnlyDeviceConfiguration(this);
    }
}
