/*
 * Tags a code element of any kind, at most once, with one DeviceGroup; ReceiverBandwidth uses it
 * to limit members to device groups.
 */
namespace SolbeLor.BaseMidLayer.Attributes {

    using SolbeLor.BaseCommon.Enumerations;
    using System;

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class SupportedDeviceGroupAttribute :
        Attribute {

        public DeviceGroup Group { get; }

        public SupportedDeviceGroupAttribute(DeviceGroup group) {

            Group = group;
        }
    }

}
