/*
 * Holds a fixed copy of the Bode 500 source, channel and settling-time settings, which the
 * measurement task reads when it builds the hardware command definition. The mutable
 * configuration's AsReadOnly calls the first constructor and passes the optional frequency, source
 * level, bandwidth and attenuation to the base. Clone uses the copy constructor, and the third
 * constructor takes every value directly. The nullable flags keep null as no override, so the task
 * falls back to the mode's channel configuration or its own linear-path check.
 */
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.Bode500.MidLayer
{
    /// <summary>
    /// Immutable snapshot of a Bode500DeviceConfiguration for a single measurement. Every
    /// constructor must set all Bode-specific fields, including any new one.
    /// </summary>
    internal class Bode500ReadOnlyDeviceConfiguration : ReadOnlyDeviceConfiguration
    {
        #region Properties

        /// <summary>
        /// Copied unchanged into the command definition's SourceOn; the mutable configuration
        /// defaults it to true.
        /// </summary>
        public bool SourceOn { get; }

        /// <summary>
        /// When null, the task takes the channel 1 bridge setting from the measurement mode's
        /// CH1Internal; true or false overrides it.
        /// </summary>
        internal bool? ForceChannel1ImpedanceBridge { get; }

        /// <summary>
        /// Passed straight into the command definition; none of the task's attenuation, termination
        /// or linear-path checks reads it.
        /// </summary>
        internal bool Channel1DC { get; }

        internal bool? ForceChannel2ImpedanceBridge { get; }

        internal bool Channel2DC { get; }

        /// <summary>
        /// A non-null value skips CheckUseLinearPath, but the attenuation and termination checks
        /// still act on it. For example, true with 20 dB requested and errors not thrown becomes 0
        /// dB.
        /// </summary>
        internal bool? Channel1Linear { get; }

        internal bool? Channel2Linear { get; }

        /// <summary>
        /// Copied into the command definition; the mutable configuration starts it at
        /// CommonBode500Definitions.PathSwitchSettlingTime.
        /// </summary>
        internal double PathSwitchSettlingTime { get; }

        /// <summary>
        /// The Type string names this class and may be used to identify the configuration kind.
        /// </summary>
        protected internal override string Type => nameof(Bode500ReadOnlyDeviceConfiguration);
        #endregion

        #region Constructor

        /// <summary>
        /// The optional values go only to the base. The Bode flags are bools and a double, copied
        /// as they stand at this call, so later changes to the mutable configuration do not reach
        /// this snapshot.
        /// </summary>
        public Bode500ReadOnlyDeviceConfiguration(Bode500DeviceConfiguration configuration,
            double? frequency = null, double? sourceLevel = null,
            ReceiverBandwidth? bandwidth = null, IReadOnlyDictionary<Channel, Attenuation>? attenuation = null)
            : base(configuration, frequency, sourceLevel, bandwidth, attenuation)
        {
            SourceOn = configuration.SourceOn;
            ForceChannel1ImpedanceBridge = configuration.ForceChannel1ImpedanceBridge;
            Channel1DC = configuration.Channel1DC;
            ForceChannel2ImpedanceBridge = configuration.ForceChannel2ImpedanceBridge;
            Channel2DC = configuration.Channel2DC;
            Channel1Linear = configuration.Channel1Linear;
            Channel2Linear = configuration.Channel2Linear;
            PathSwitchSettlingTime = configuration.PathSwitchSettlingTime;
        }

        public Bode500ReadOnlyDeviceConfiguration(Bode500ReadOnlyDeviceConfiguration configuration) : base(configuration)
        {
            SourceOn = configuration.SourceOn;
            ForceChannel1ImpedanceBridge = configuration.ForceChannel1ImpedanceBridge;
            Channel1DC = configuration.Channel1DC;
            ForceChannel2ImpedanceBridge = configuration.ForceChannel2ImpedanceBridge;
            Channel2DC = configuration.Channel2DC;
            Channel1Linear = configuration.Channel1Linear;
            Channel2Linear = configuration.Channel2Linear;
            PathSwitchSettlingTime = configuration.PathSwitchSettlingTime;
        }

        /// <summary>
        /// Builds a snapshot from individual values without a mutable configuration. The base
        /// arguments come first, then the Bode-specific flags, in the order of the properties.
        /// </summary>
        public Bode500ReadOnlyDeviceConfiguration(double sourceLevel, double frequency, ReceiverBandwidth bandwidth,
            IReadOnlyDictionary<Channel, Termination> termination, IReadOnlyDictionary<Channel, Attenuation> attenuation,
            double dutDelay, bool disableOverflowDetection, CalibrationMeasurement calibrationMeasurement,
            CalibrationType? calibrationType,
            bool sourceOn, bool? forceChannel1ImpedanceBridge, bool channel1Dc, bool? forceChannel2ImpedanceBridge, bool channel2Dc,
            bool? channel1Linear, bool? channel2Linear, double pathSwitchSettlingTime, double hardwareSettlingTimeFactor, double filterPeriods,
            double transientFactor, double detectorTimeFactor)
            : base(sourceLevel, frequency, bandwidth, termination, attenuation,
                  dutDelay, disableOverflowDetection, calibrationMeasurement, calibrationType,
                  hardwareSettlingTimeFactor, filterPeriods, transientFactor, detectorTimeFactor)
        {
            // Nothing here comes from a configuration object, so callers must pass the nullable
            // flags as null to keep the task's automatic bridge and linear-path choices.
            SourceOn = sourceOn;
            ForceChannel1ImpedanceBridge = forceChannel1ImpedanceBridge;
            Channel1DC = channel1Dc;
            ForceChannel2ImpedanceBridge = forceChannel2ImpedanceBridge;
            Channel2DC = channel2Dc;
            Channel1Linear = channel1Linear;
            Channel2Linear = channel2Linear;
            PathSwitchSettlingTime = pathSwitchSettlingTime;
        }


        #endregion

        #region Public Methods

        /// <summary>
        /// Uses the copy constructor, so the clone keeps all flags and the settling time.
        /// </summary>
        public override IReadOnlyDeviceConfiguration Clone() => new Bode500ReadOnlyDeviceConfiguration(this);

        #endregion
    }
}
