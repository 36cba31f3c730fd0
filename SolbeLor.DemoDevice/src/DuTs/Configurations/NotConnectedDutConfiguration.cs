/*
 * Supplies a fixed configuration of unknown type for a device under test that is not connected.
 */
namespace SolbeLor.DemoDevice.DuTs.Configurations
{
    using System;
    using Enumerations;

    // ReSharper disable once CheckNamespace
    public class NotConnectedDutConfiguration : DutConfigurationBase
    {
        /// <summary>
        /// Reading this property throws, so this configuration has no file type.
        /// </summary>
        public override string DutConfigurationFileExtension => throw new NotSupportedException();

        protected override DutType DutType { get; } = DutType.Unknown;

        public NotConnectedDutConfiguration()
        {
            DutConfigurationId = "NotConnected";
            DutConfigurationName = "NotConnected";
            DutDescription = "NotConnected";
        }
    }
}
