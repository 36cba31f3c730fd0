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
        Load
    }
}
