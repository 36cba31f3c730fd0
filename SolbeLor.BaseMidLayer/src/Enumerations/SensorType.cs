namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Sensor type
    /// </summary>
    public enum SensorType
    {
        /// <summary>
        /// Sensor for CPU
        /// </summary>
        CPU,

        /// <summary>
        /// Sensor for source
        /// </summary>
        Source,

        /// <summary>
        /// Sensor for local oscillator
        /// </summary>
        LocalOscillator,

        // Other names of the same sensors, as the Bode 500 reads them.
        ADC = Source,
        Chassis = LocalOscillator,
        // Other names, as the SCPI server reads them.
        OcxoTemp = CPU,
        SourceTemp = Source,
        ReceiverTemp = LocalOscillator
    }
}
