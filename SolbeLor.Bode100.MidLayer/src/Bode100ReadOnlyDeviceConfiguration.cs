/*
 * Immutable snapshot of the Bode100 switch and channel flags, layered over the base read-only
 * configuration that holds frequency, level, bandwidth and attenuation. Each of the three
 * constructors copies the same twelve flags: one from the mutable configuration, one from another
 * snapshot, and one from explicit arguments. Clone goes through the copy constructor. A new flag
 * therefore has to be added to all three constructors.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using System;
using System.Collections.Generic;

namespace SolbeLor.Bode100.MidLayer;

internal class Bode100ReadOnlyDeviceConfiguration : ReadOnlyDeviceConfiguration
{
    /// <summary>
    /// Only DdsPowerOn is public; the other flags are internal to this assembly.
    /// </summary>
    public bool DdsPowerOn { get; }
    internal bool CalibrationDC { get; }
    internal bool CommonIn { get; }
    internal bool CalibrationShort { get; }
    internal bool CalibrationOpen { get; }
    internal bool Calibration50Ohm { get; }
    /// <summary>
    /// The nullable Force flags keep null apart from false and are copied as they are.
    /// </summary>
    internal bool? ForceChannel1On { get; }
    internal bool? ForceChannel1ImpedanceBridge { get; }
    internal bool Channel1DC { get; }
    internal bool? ForceChannel2On { get; }
    internal bool? ForceChannel2ImpedanceBridge { get; }
    internal bool Channel2DC { get; }

    /// <summary>
    /// The type tag is the class name.
    /// </summary>
    protected internal override string Type => nameof(Bode100ReadOnlyDeviceConfiguration);

    /// <summary>
    /// The optional frequency, level, bandwidth and attenuation go unchanged to the base
    /// constructor together with the mutable configuration, while the twelve flags always come from
    /// that configuration.
    /// </summary>
    public Bode100ReadOnlyDeviceConfiguration(Bode100DeviceConfiguration configuration,
        double? frequency = default, double? sourceLevel = default, ReceiverBandwidth? bandwidth = default,
        IReadOnlyDictionary<Channel, Attenuation>? attenuation = null)
        : base(configuration, frequency, sourceLevel, bandwidth, attenuation)
    {
        DdsPowerOn = configuration.DdsPowerOn;
        CalibrationDC = configuration.CalibrationDC;
        CommonIn = configuration.CommonIn;
        CalibrationShort = configuration.CalibrationShort;
        CalibrationOpen = configuration.CalibrationOpen;
        Calibration50Ohm = configuration.Calibration50Ohm;
        ForceChannel1On = configuration.ForceChannel1On;
        ForceChannel1ImpedanceBridge = configuration.ForceChannel1ImpedanceBridge;
        Channel1DC = configuration.Channel1DC;
        ForceChannel2On = configuration.ForceChannel2On;
        ForceChannel2ImpedanceBridge = configuration.ForceChannel2ImpedanceBridge;
        Channel2DC = configuration.Channel2DC;
    }

    /// <summary>
    /// This copy constructor is the one Clone uses.
    /// </summary>
    public Bode100ReadOnlyDeviceConfiguration(Bode100ReadOnlyDeviceConfiguration configuration) :
        base(configuration)
    {
        DdsPowerOn = configuration.DdsPowerOn;
        CalibrationDC = configuration.CalibrationDC;
        CommonIn = configuration.CommonIn;
        CalibrationShort = configuration.CalibrationShort;
        CalibrationOpen = configuration.CalibrationOpen;
        Calibration50Ohm = configuration.Calibration50Ohm;
        ForceChannel1On = configuration.ForceChannel1On;
        ForceChannel1ImpedanceBridge = configuration.ForceChannel1ImpedanceBridge;
        Channel1DC = configuration.Channel1DC;
        ForceChannel2On = configuration.ForceChannel2On;
        ForceChannel2ImpedanceBridge = configuration.ForceChannel2ImpedanceBridge;
        Channel2DC = configuration.Channel2DC;
    }

    /// <summary>
    /// The base receives every argument except the Bode100 flags, which are interleaved here: five
    /// follow disableOverflowDetection and seven follow calibrationType, so positional callers must
    /// keep that order.
    /// </summary>
    public Bode100ReadOnlyDeviceConfiguration(double sourceLevel, double frequency, ReceiverBandwidth bandwidth,
        IReadOnlyDictionary<Channel, Termination> termination,
        IReadOnlyDictionary<Channel, Attenuation> attenuation, double dutDelay,
        bool disableOverflowDetection, bool calibrationDC, bool commonIn, bool calibrationShort, bool calibrationOpen,
        bool calibration50Ohm, CalibrationMeasurement calibrationMeasurement, CalibrationType? calibrationType,
        bool ddsPowerOn, bool? forceChannel1On, bool? forceChannel1ImpedanceBridge, bool channel1Dc,
        bool? forceChannel2On, bool? forceChannel2ImpedanceBridge,
        bool channel2Dc, double hardwareSettlingTimeFactor, double filterPeriods, double transientFactor,
        double detectorTimeFactor) :
        base(sourceLevel, frequency, bandwidth, termination,
            attenuation, dutDelay, disableOverflowDetection,
            calibrationMeasurement, calibrationType, hardwareSettlingTimeFactor, filterPeriods, transientFactor,
            detectorTimeFactor)
    {
        DdsPowerOn = ddsPowerOn;
        CalibrationDC = calibrationDC;
        CommonIn = commonIn;
        CalibrationShort = calibrationShort;
        CalibrationOpen = calibrationOpen;
        Calibration50Ohm = calibration50Ohm;
        ForceChannel1On = forceChannel1On;
        ForceChannel1ImpedanceBridge = forceChannel1ImpedanceBridge;
        Channel1DC = channel1Dc;
        ForceChannel2On = forceChannel2On;
        ForceChannel2ImpedanceBridge = forceChannel2ImpedanceBridge;
        Channel2DC = channel2Dc;
    }

    /// <summary>
    /// The copy keeps this exact class, so the twelve Bode100 flags survive cloning.
    /// </summary>
    public override IReadOnlyDeviceConfiguration Clone()
    {
        return new Bode100ReadOnlyDeviceConfiguration(this);
    }
}
