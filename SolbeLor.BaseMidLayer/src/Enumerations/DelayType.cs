namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Delay type
    /// </summary>
    internal enum DelayType
    {
        /// <summary>
        /// Internal reference
        /// </summary>
        InternalRefernece,

        /// <summary>
        /// External reference
        /// </summary>
        ExternalReference,

        /// <summary>
        /// Open
        /// </summary>
        Open,

        /// <summary>
        /// Short
        /// </summary>
        Short,

        /// <summary>
        /// Load
        /// </summary>
        Load,

        // Other names of the same delays, as each device calibration stores them.
        DdsDelay = InternalRefernece,
        InternalChannels = InternalRefernece,
        OutputImpedancePathPhaseDelay = ExternalReference,
        ExternalChannels = ExternalReference,
        Channel1PhaseDelay = Open,
        Channel2PhaseDelay = Short,
        AcInputTimeDelay = Load
    }
}
