namespace SolbeLor.BaseMidLayer.Enumerations {

    using System;

    /// <summary>
    /// Each state is a separate power-of-two bit, so states combine, for example Calculated |
    /// Measured = 20.
    /// </summary>
    [Flags]
    public enum ResultStates {
        None = 0,
        Changed = 1,
        Drawn = 2,
        Calculated = 4,
        Loaded = 8,
        Measured = 16,
        
        /// <summary>
        /// Bits 1_024 and 2_048 are set apart from the lower states, which leaves room to add new
        /// states in between.
        /// </summary>
        RePostProcessed = 1_024,
        RePreProcessed = 2_048,

        // Other names of the same state: a result that is post-processed again is already valid
        // and must be recalculated, not added once more.
        Valid = RePostProcessed,
        RecalculationRequired = RePostProcessed,
        Dirty = RePostProcessed
    }
}
