namespace SolbeLor.DemoDevice.DuTs.Configurations
{
    using Enumerations;

    /// <summary>
    /// A one-port device under test: its impedance as a formula of the frequency f.
    /// </summary>
    public class OnePortDutConfiguration : DutConfigurationBase
    {
        private string impedanceZ;

        public override string DutConfigurationFileExtension => CommonDemoDeviceDefinitions.OnePortDuTExtension;

        protected override DutType DutType => DutType.OnePortDut;

        /// <summary>
        /// Impedance in ohm, for example "50" or "10 + 2*pi*f*1e-3*i".
        /// </summary>
        public string ImpedanceZ
        {
            get => impedanceZ;
            set => SetField(ref impedanceZ, value);
        }
    }
}
