/*
 * Holds a device's switch-style settings on top of the base class's per-channel termination and
 * attenuation maps. Every property setter returns early on an equal value and calls
 * OnPropertyChanged only when the value really changes. Both constructors finish by running
 * SetDefaultValues. Clone casts the result of base.Clone to this type and then copies the flags
 * declared here. GetNewInstance supplies instances of this type, and AsReadOnly wraps the instance
 * in a read-only view with optional overrides.
 */
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using System.Collections.Generic;

namespace SolbeLor.Bode100.MidLayer
{
    public class Bode100DeviceConfiguration : DeviceConfigurationBase
    {
        public Bode100DeviceConfiguration()
        {
            // On a new object the backing fields are already false, so every assignment in
            // SetDefaultValues hits the early return and no change notification is raised.
            SetDefaultValues();
        }

        public Bode100DeviceConfiguration(IDictionary<Channel, Termination> channelTermination, IDictionary<Channel, Attenuation> channelAttenuation)
            : base(channelTermination, channelAttenuation)
        {
            // Runs after the base constructor has taken the two channel maps. As above, the reset
            // changes nothing on a fresh instance and raises no events.
            SetDefaultValues();
        }

        public override IReadOnlyDeviceConfiguration AsReadOnly(double? frequency = null, double? sourceLevel = null, ReceiverBandwidth? bandwidth = null, IReadOnlyDictionary<Channel, Attenuation> attenuation = null)
        {
            // The view is built from this instance plus the optional frequency, level, bandwidth
            // and attenuation values. What a null argument means is decided by the read-only type.
            return new Bode100ReadOnlyDeviceConfiguration(this, frequency, sourceLevel, bandwidth, attenuation);
        }

        public override IDeviceConfiguration Clone(double? frequency = null)
        {
            // The cast throws InvalidCastException if base.Clone returns any other type. Only
            // frequency is passed to the base; every flag below must be copied by hand, so a new
            // property left out here is lost in clones.
            Bode100DeviceConfiguration clone = (Bode100DeviceConfiguration)base.Clone(frequency);
            // Copies go through the setters, so the clone raises OnPropertyChanged for each value
            // that differs from its defaults. For example, DdsPowerOn false on the source fires
            // once, while true fires nothing.
            clone.DdsPowerOn = DdsPowerOn;
            clone.CalibrationDC = CalibrationDC;
            clone.CommonIn = CommonIn;
            clone.CalibrationOpen = CalibrationOpen;
            clone.Calibration50Ohm = Calibration50Ohm;
            clone.CalibrationShort = CalibrationShort;
            clone.Channel1DC = Channel1DC;
            clone.ForceChannel1On = ForceChannel1On;
            clone.ForceChannel1ImpedanceBridge = ForceChannel1ImpedanceBridge;
            clone.Channel2DC = Channel2DC;
            clone.ForceChannel2On = ForceChannel2On;
            clone.ForceChannel2ImpedanceBridge = ForceChannel2ImpedanceBridge;
            return clone;
        }

        /// <summary>
        /// Uses the two-map constructor, so the new instance also gets the SetDefaultValues reset.
        /// </summary>
        protected override IDeviceConfiguration GetNewInstance(IDictionary<Channel, Termination> channelTermination, IDictionary<Channel, Attenuation> channelAttenuation)
        {
            return new Bode100DeviceConfiguration(channelTermination, channelAttenuation);
        }

        /// <summary>
        /// Starts true, unlike the other plain bool flags. SetDefaultValues leaves it alone, so
        /// only the initializer sets it.
        /// </summary>
        private bool ddsPowerOn = true;

        public bool DdsPowerOn
        {

            get => ddsPowerOn;

            set
            {
                if (ddsPowerOn == value)
                {
                    return;
                }

                ddsPowerOn = value;
                OnPropertyChanged();
            }

        }

        private bool calibrationDC;

        /// <summary>
        /// Internal like the flags below it, so only this assembly can read or set it. Only
        /// DdsPowerOn is public.
        /// </summary>
        internal bool CalibrationDC
        {

            get => calibrationDC;

            set
            {
                if (calibrationDC == value)
                {
                    return;
                }

                calibrationDC = value;
                OnPropertyChanged();
            }

        }

        private bool commonIn;

        internal bool CommonIn

        {
            get => commonIn;

            set
            {
                if (commonIn == value)
                {
                    return;
                }

                commonIn = value;
                OnPropertyChanged();
            }

        }

        private bool calibrationShort;

        internal bool CalibrationShort

        {
            get => calibrationShort;

            set
            {
                if (calibrationShort == value)
                {
                    return;
                }

                calibrationShort = value;
                OnPropertyChanged();
            }
        }

        private bool calibrationOpen;

        internal bool CalibrationOpen

        {
            get => calibrationOpen;

            set
            {
                if (calibrationOpen == value)
                {
                    return;
                }

                calibrationOpen = value;
                OnPropertyChanged();
            }

        }

        private bool calibration50Ohm;

        internal bool Calibration50Ohm

        {
            get => calibration50Ohm;

            set
            {
                if (calibration50Ohm == value)
                {
                    return;
                }

                calibration50Ohm = value;
                OnPropertyChanged();
            }

        }

        /// <summary>
        /// Three states: null, true and false. Lifted == treats null == null as equal, so setting
        /// null twice is a no-op, while moving between null and false raises a notification.
        /// </summary>
        private bool? forceChannel1On;

        internal bool? ForceChannel1On
        {

            get => forceChannel1On;

            set
            {
                if (forceChannel1On == value)
                {
                    return;
                }

                forceChannel1On = value;
                OnPropertyChanged();
            }

        }

        private bool? forceChannel1ImpedanceBridge;

        internal bool? ForceChannel1ImpedanceBridge
        {

            get => forceChannel1ImpedanceBridge;

            set
            {
                if (forceChannel1ImpedanceBridge == value)
                {
                    return;
                }

                forceChannel1ImpedanceBridge = value;
                OnPropertyChanged();
            }

        }

        private bool channel1DC;

        /// <summary>
        /// A plain bool, unlike the nullable force flags, so it has no unset state and defaults to
        /// false.
        /// </summary>
        internal bool Channel1DC
        {

            get => channel1DC;

            set
            {
                if (channel1DC == value)
                {
                    return;
                }

                channel1DC = value;
                OnPropertyChanged();
            }

        }

        private bool? forceChannel2On;

        internal bool? ForceChannel2On
        {

            get => forceChannel2On;

            set
            {
                if (forceChannel2On == value)
                {
                    return;
                }

                forceChannel2On = value;
                OnPropertyChanged();
            }

        }

        private bool? forceChannel2ImpedanceBridge;

        internal bool? ForceChannel2ImpedanceBridge
        {

            get => forceChannel2ImpedanceBridge;

            set
            {
                if (forceChannel2ImpedanceBridge == value)
                {
                    return;
                }

                forceChannel2ImpedanceBridge = value;
                OnPropertyChanged();
            }

        }

        private bool channel2DC;

        internal bool Channel2DC
        {
            get => channel2DC;

            set
            {
                if (channel2DC == value)
                {
                    return;
                }

                channel2DC = value;
                OnPropertyChanged();
            }

        }

        /// <summary>
        /// Resets only the calibration flags and CommonIn. DdsPowerOn, the channel DC flags and the
        /// nullable force flags keep their field initializers. Because the setters are used,
        /// calling this on a changed instance would notify for each flag it flips back.
        /// </summary>
        private void SetDefaultValues()
        {
            CalibrationDC = false;
            CommonIn = false;
            CalibrationOpen = false;
            Calibration50Ohm = false;
            CalibrationShort = false;
        }

    }

}
