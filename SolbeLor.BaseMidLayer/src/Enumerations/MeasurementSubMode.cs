namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Sub mode of measurement
    /// </summary>
    public enum MeasurementSubMode
    {
        /// <summary>
        /// No sub mode
        /// </summary>
        None,

        /// <summary>
        /// External bridge mode
        /// </summary>
        ExternalBridge,

        /// <summary>
        /// Impedance adapter mode
        /// </summary>
        ImpedanceAdapter,

        /// <summary>
        /// Reflection with ext. coupler
        /// </summary>
        ReflectionWithExternalCoupler,

        /// <summary>
        /// Shunt thru with Rs
        /// </summary>
        ShuntThruWithRs,

        /// <summary>
        /// Transmission Reflection
        /// </summary>
        TransmissionReflection,

        /// <summary>
        /// Reflection (S11) in one-port mode
        /// </summary>
        S11OnePort,

        /// <summary>
        /// Other name of <see cref="ReflectionWithExternalCoupler"/>
        /// </summary>
        S11WithExternalCoupler = ReflectionWithExternalCoupler,

        /// <summary>
        /// Other name of <see cref="ReflectionWithExternalCoupler"/>
        /// </summary>
        OnePortCoupler = ReflectionWithExternalCoupler
    }
}
