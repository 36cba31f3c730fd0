namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Measurement Queue State
    /// </summary>
    public enum MeasurementQueueState
    {
        /// <summary>
        /// Queue is empty (cleared state)
        /// </summary>
        PreBufferEmpty,

        /// <summary>
        /// Queue is filling...
        /// </summary>
        PreBufferQueueing,

        /// <summary>
        /// Queue is (fully) filled
        /// </summary>
        PreBufferFull,

        // Other names of the same states, as the remote measurement handler calls them.
        IsLow = PreBufferEmpty,
        IsMedium = PreBufferQueueing,
        IsHigh = PreBufferFull
    }
}
