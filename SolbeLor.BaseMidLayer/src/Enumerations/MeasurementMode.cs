using SolbeLor.BaseMidLayer.Attributes;

namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Real measurement mode
    /// </summary>
    public enum MeasurementMode
    {
        /// <summary>
        /// Gain / Phase measurement, 50 MHz DDS source
        /// </summary>
        [ChannelConfiguration(false, false)]
        [CalibrationConfiguration(-1, 1, -1, 0, -1, 1)]
        [GainPhaseMeasurementMode]
        GainPhase,

        /// <summary>
        /// Gain / Phase measurement, internal 10 MHz reference clock
        /// </summary>
        [ChannelConfiguration(true, false)]
        [CalibrationConfiguration(1, -1, -1, 0, -1, 1)]
        [GainPhaseMeasurementMode]
        GainPhaseInternal,

        /// <summary>
        /// Impedance one-port measurement
        /// </summary>
        [ChannelConfiguration(true, true)]
        [CalibrationConfiguration(-1, -1, 1, -1, 0, -1)]
        [ImpedanceMeasurementMode(false, false, false, false)]
        ImpedanceOnePort,

        /// <summary>
        /// Impedance measurement with an external coupler
        /// </summary>
        [ChannelConfiguration(false, false)]
        [CalibrationConfiguration(-1, 1, -1, -1, 1, 1)]
        [ImpedanceMeasurementMode(false, false, false, false)]
        ImpedanceExternalCoupler,

        /// <summary>
        /// Impedance shunt thru measurement
        /// </summary>
        [ChannelConfiguration(true, false)]
        [CalibrationConfiguration(1, -1, -1, 0, 0, 1)]
        [ImpedanceMeasurementMode(true, false, false, true)]
        ImpedanceShuntThru,

        /// <summary>
        /// Impedance series thru measurement
        /// </summary>
        [ChannelConfiguration(true, false)]
        [CalibrationConfiguration(1, -1, -1, 0, 0, 1)]
        [ImpedanceMeasurementMode(false, true, false, true)]
        ImpedanceSeriesThru,

        /// <summary>
        /// Impedance voltage current gain thru measurement
        /// </summary>
        [ChannelConfiguration(false, false)]
        [CalibrationConfiguration(-1, 1, -1, 0, 0, 1)]
        [ImpedanceMeasurementMode(false, false, true, true)]
        ImpedanceVoltageCurrentGain,

        // Other names of the same modes, as the callers call them. Each carries the attributes of
        // the mode it names, because the attributes are looked up by name.
        [ChannelConfiguration(true, true)]
        [CalibrationConfiguration(-1, -1, 1, -1, 0, -1)]
        [ImpedanceMeasurementMode(false, false, false, false)]
        OnePort = ImpedanceOnePort,

        /// <summary>
        /// Raw measurement of the internal calibration
        /// </summary>
        [ChannelConfiguration(true, true)]
        [CalibrationConfiguration(-1, -1, 1, -1, 0, -1)]
        [ImpedanceMeasurementMode(false, false, false, false)]
        Scalar = ImpedanceOnePort,

        [ChannelConfiguration(false, false)]
        [CalibrationConfiguration(-1, 1, -1, -1, 1, 1)]
        [ImpedanceMeasurementMode(false, false, false, false)]
        Free = ImpedanceExternalCoupler,

        [ChannelConfiguration(true, false)]
        [CalibrationConfiguration(1, -1, -1, 0, 0, 1)]
        [ImpedanceMeasurementMode(true, false, false, true)]
        ShuntThru = ImpedanceShuntThru,

        [ChannelConfiguration(true, false)]
        [CalibrationConfiguration(1, -1, -1, 0, 0, 1)]
        [ImpedanceMeasurementMode(false, true, false, true)]
        SeriesThru = ImpedanceSeriesThru,

        [ChannelConfiguration(false, false)]
        [CalibrationConfiguration(-1, 1, -1, 0, 0, 1)]
        [ImpedanceMeasurementMode(false, false, true, true)]
        VoltageCurrentGain = ImpedanceVoltageCurrentGain,

        /// <summary>
        /// Initialization sweep of a device
        /// </summary>
        [ChannelConfiguration(false, false)]
        [CalibrationConfiguration(-1, 1, -1, 0, -1, 1)]
        [GainPhaseMeasurementMode]
        Sweep = GainPhase,

        [ChannelConfiguration(false, false)]
        [CalibrationConfiguration(-1, 1, -1, 0, -1, 1)]
        [GainPhaseMeasurementMode]
        VectorMode = GainPhase,

        [ChannelConfiguration(false, false)]
        [CalibrationConfiguration(-1, 1, -1, 0, -1, 1)]
        [GainPhaseMeasurementMode]
        External = GainPhase,

        [ChannelConfiguration(false, false)]
        [CalibrationConfiguration(-1, 1, -1, 0, -1, 1)]
        [GainPhaseMeasurementMode]
        S21 = GainPhase,

        [ChannelConfiguration(false, false)]
        [CalibrationConfiguration(-1, 1, -1, -1, 1, 1)]
        [ImpedanceMeasurementMode(false, false, false, false)]
        Impedance = ImpedanceExternalCoupler,

        [ChannelConfiguration(true, false)]
        [CalibrationConfiguration(1, -1, -1, 0, -1, 1)]
        [GainPhaseMeasurementMode]
        Internal = GainPhaseInternal,
    }
}
