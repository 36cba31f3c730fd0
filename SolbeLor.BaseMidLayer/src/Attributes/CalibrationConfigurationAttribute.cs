/*
 * Attribute for a field that says, for each of six calibration parts, whether the part applies,
 * does not apply or is left open, stored as a nullable bool that the code reading the attribute
 * checks.
 */
namespace SolbeLor.BaseMidLayer.Attributes {

    using System;

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class CalibrationConfigurationAttribute :
        Attribute {

        public bool? DeviceGainInternal { get; }
        public bool? DeviceGainExternal { get; }

        public bool? InternalGain { get; }
        public bool? InternalImpedance { get; }

        public bool? Gain { get; }

        public bool? Impedance { get; }

        /// <summary>
        /// Attribute arguments cannot be nullable, so each part comes in as an int: 0 gives null, a
        /// negative value gives false and a positive value gives true. Every part defaults to -1
        /// (false) except internalGain, which defaults to 1 (true). Positional arguments follow
        /// this parameter order, not the property order, so the third argument is
        /// internalImpedance.
        /// </summary>
        public CalibrationConfigurationAttribute(int deviceGainInternal = -1, int deviceGainExternal = -1, int internalImpedance = -1,
            int gain = -1, int impedance = -1, int internalGain = 1) {

            DeviceGainInternal = deviceGainInternal == 0 ? null : deviceGainInternal < 0 ? false : true;
            DeviceGainExternal = deviceGainExternal == 0 ? null : deviceGainExternal < 0 ? false : true;

            InternalGain = internalGain == 0 ? null : internalGain < 0 ? false : true;
            InternalImpedance = internalImpedance == 0 ? null : internalImpedance < 0 ? false : true;

            Gain = gain == 0 ? null : gain < 0 ? false : true;
            Impedance = impedance == 0 ? null : impedance < 0 ? false : true;
        }
    }

}
