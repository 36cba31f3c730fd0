using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.Bode500.MidLayer
{
    /// <summary>
    /// Device configuration for Bode 500 devices. Uses default values, if not set by user defined configuration while measurement.
    /// </summary>
    public class Bode500DeviceConfiguration : DeviceConfigurationBase, IPathSwitchSettlingTimeConfiguration
    {
        #region Public Properties

        /// <summary>
        /// Flag to determine, if the source should be enabled.
        /// </summary>
        public bool SourceOn
        {
            get => _sourceOn;
            set => SetField(ref _sourceOn, value);
        }

        /// <summary>
        /// Flag to force the use of Impedance Bridge mode for Channel 1, independent of any other set configuration.
        /// </summary>
        internal bool? ForceChannel1ImpedanceBridge
        {
            get => _forceChannel1ImpedanceBridge;
            set => SetField(ref _forceChannel1ImpedanceBridge, value);
        }

        /// <summary>
        /// Flag to use Channel 1 in DC measurement mode.
        /// </summary>
        internal bool Channel1DC
        {
            get => _channel1Dc;
            set => SetField(ref _channel1Dc, value);
        }

        /// <summary>
        /// Flag to force the use of Impedance Bridge mode for Channel 2, independent of any other set configuration.
        /// </summary>
        internal bool? ForceChannel2ImpedanceBridge
        {
            get => _forceChannel2ImpedanceBridge;
            set => SetField(ref _forceChannel2ImpedanceBridge, value);
        }

        /// <summary>
        /// Flag to use Channel 2 in DC measurement mode.
        /// </summary>
        internal bool Channel2DC
        {
            get => _channel2Dc;
            set => SetField(ref _channel2Dc, value);
        }

        /// <summary>
        /// Flag to force the use of the linear signal path for Channel 1, independent of any other set configuration.
        /// </summary>
        internal bool? Channel1Linear
        {
            get => _channel1Linear;
            set => SetField(ref _channel1Linear, value);
        }

        /// <summary>
        /// Flag to force the use of the linear signal path for Channel 2, independent of any other set configuration.
        /// </summary>
        internal bool? Channel2Linear
        {
            get => _channel2Linear;
            set => SetField(ref _channel2Linear, value);
        }

        /// <summary>
        /// Delay allowed after a signal path switch before measuring. Copied through Clone and into
        /// the read-only configuration, then into the command definition.
        /// </summary>
        public double PathSwitchSettlingTime
        {
            get => _pathSwitchSettlingTime;
            set => SetField(ref _pathSwitchSettlingTime, value);
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// The source is on unless the user turns it off.
        /// </summary>
        bool _sourceOn = true;
        /// <summary>
        /// Null means no override, so the measurement mode's channel configuration decides the
        /// bridge.
        /// </summary>
        bool? _forceChannel1ImpedanceBridge = null;
        bool _channel1Dc = false;
        bool? _forceChannel2ImpedanceBridge = null;
        bool _channel2Dc = false;
        /// <summary>
        /// Null means no override, so the linear path is chosen from bridge, attenuation,
        /// termination and frequency.
        /// </summary>
        bool? _channel1Linear = null;
        bool? _channel2Linear = null;
        double _pathSwitchSettlingTime = CommonBode500Definitions.PathSwitchSettlingTime;

        #endregion

        #region Public Constructors

        public Bode500DeviceConfiguration() { }

        public Bode500DeviceConfiguration(IDictionary<Channel, Termination>? channelTermination, IDictionary<Channel, Attenuation>? channelAttenuation) : base(channelTermination, channelAttenuation) { }

        #endregion

        #region Public Methods

        public override IReadOnlyDeviceConfiguration AsReadOnly(double? frequency = null,
            double? sourceLevel = null, ReceiverBandwidth? bandwidth = null, IReadOnlyDictionary<Channel, Attenuation>? attenuation = null)
            => new Bode500ReadOnlyDeviceConfiguration(this, frequency, sourceLevel, bandwidth, attenuation);

        /// <summary>
        /// The base clone creates the instance through GetNewInstance, so the cast holds. Every
        /// Bode-specific field must be copied here by hand, or the clone silently falls back to the
        /// defaults above.
        /// </summary>
        public override IDeviceConfiguration Clone(double? frequency = null)
        {
            var clone = (Bode500DeviceConfiguration)base.Clone(frequency);
            clone.SourceOn = SourceOn;
            clone.Channel1DC = Channel1DC;
            clone.ForceChannel1ImpedanceBridge = ForceChannel1ImpedanceBridge;
            clone.Channel2DC = Channel2DC;
            clone.ForceChannel2ImpedanceBridge = ForceChannel2ImpedanceBridge;
            clone.Channel1Linear = Channel1Linear;
            clone.Channel2Linear = Channel2Linear;
            clone.PathSwitchSettlingTime = PathSwitchSettlingTime;
            return clone;
        }

        /// <summary>
        /// The device only accepts 0 dB or 20 dB, so both channels start at 0 dB whatever the base
        /// defaults are.
        /// </summary>
        public override void ApplyDefaults(MeasurementMode mode)
        {
            base.ApplyDefaults(mode);

            Attenuation[Channel.A] = BaseMidLayer.Enumerations.Attenuation.OdB;
            Attenuation[Channel.B] = BaseMidLayer.Enumerations.Attenuation.OdB;
        }

        /// <summary>
        /// Returns the Bode type so that the base Clone can cast its result to
        /// Bode500DeviceConfiguration.
        /// </summary>
        protected override IDeviceConfiguration GetNewInstance(IDictionary<Channel, Termination>? channelTermination,
            IDictionary<Channel, Attenuation>? channelAttenuation)
            => new Bode500DeviceConfiguration(channelTermination, channelAttenuation);

        #endregion
    }
}
