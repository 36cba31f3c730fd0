/*
 * Attribute for a field that says whether channel 1 and channel 2 are internal. Each flag is false
 * unless it is set, and a field takes the attribute at most once.
 */
namespace SolbeLor.BaseMidLayer.Attributes {

    using System;

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ChannelConfigurationAttribute :
        Attribute {

        public bool CH1Internal { get; }
        public bool CH2Internal { get; }

        public ChannelConfigurationAttribute(bool ch1Internal = false, bool ch2Internal = false) {

            CH1Internal = ch1Internal;
            CH2Internal = ch2Internal;
        }

    }

}
