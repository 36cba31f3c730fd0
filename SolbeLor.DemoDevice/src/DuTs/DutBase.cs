namespace SolbeLor.DemoDevice.DuTs
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Numerics;
    using System.Xml.Serialization;
    using BaseEngine.Engine.Interfaces;
    using DemoDevice.DuTs.Configurations;
    using Mages.Core;

    /// <summary>
    /// A simulated device under test: per channel the factor by which it passes the source signal,
    /// as a function of the frequency, the impedance z and the reference impedance.
    /// </summary>
    internal abstract class DutBase<TDutConfiguration> : IDeviceUnderTest<TDutConfiguration>
        where TDutConfiguration : DutConfigurationBase
    {
        private readonly Engine formulaEngine = new();

        protected DutBase(TDutConfiguration configuration)
        {
            DutConfiguration = configuration;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IDemoDeviceManager DemoDeviceManager { get; set; }

        public TDutConfiguration DutConfiguration { get; private set; }

        public Func<double, Complex, Complex, Complex> FunctionChannel1 { get; set; }

        public Func<double, Complex, Complex, Complex> FunctionChannel2 { get; set; }

        /// <summary>
        /// Without a test object the calibration standards are seen: the open passes the whole
        /// signal, 50 ohm half of it and the short none, on a channel whose bridge is on.
        /// </summary>
        public virtual void SelectFunctions(bool channel1ImpedanceBridgeOn, bool channel2ImpedanceBridgeOn, bool ohmSwitch1,
            bool ohmSwitch2, bool calibration50Ohm, bool calibrationShort, bool calibrationOpen, bool commonIn)
        {
            Complex channel1 = channel1ImpedanceBridgeOn ? 1 : 0;
            // The internal standards: the short wins over the 50 Ω load, the load over the open
            // (the mid layer switches the open path on for all three).
            Complex channel2 = !channel2ImpedanceBridgeOn || calibrationShort ? 0 : calibration50Ohm ? 0.5 : calibrationOpen ? 1 : 0;
            FunctionChannel1 = (_, _, _) => channel1;
            FunctionChannel2 = (_, _, _) => channel2;
        }

        public void SaveDutConfiguration()
        {
            using var stream = File.Create(ConfigurationFile);
            new XmlSerializer(DutConfiguration.GetType()).Serialize(stream, DutConfiguration);
        }

        public void UpdateDutConfiguration(IDutConfiguration dutConfiguration)
        {
            DutConfiguration = (TDutConfiguration)dutConfiguration;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DutConfiguration)));
        }

        public void RemoveDutConfiguration()
        {
            File.Delete(ConfigurationFile);
            DemoDeviceManager?.AvailableDuts.Remove(DutConfiguration.DutConfigurationId);
        }

        /// <summary>
        /// Turns a formula into a channel function. The formula may use the frequency f (in Hz),
        /// the impedance z and the reference impedance referenceZ.
        /// </summary>
        /// <exception cref="ParseException">The formula cannot be read.</exception>
        protected Func<double, Complex, Complex, Complex> ParseFunction(string expression)
        {
            // Read once now, so a formula that cannot be read fails when it is selected.
            _ = Interpret(expression);
            return (frequency, z, referenceZ) =>
            {
                formulaEngine.Scope["f"] = frequency;
                formulaEngine.Scope["z"] = z;
                formulaEngine.Scope["referenceZ"] = referenceZ;
                return Interpret(expression) switch
                {
                    Complex value => value,
                    var value => (double)value,
                };
            };
        }

        protected object Interpret(string expression) => formulaEngine.Interpret(expression);

        private string ConfigurationFile => Path.Combine(DemoDeviceManager.DemoDeviceFolderPath, CommonDemoDeviceDefinitions.DuTDirectory,
            DutConfiguration.DutConfigurationId + DutConfiguration.DutConfigurationFileExtension);
    }
}
