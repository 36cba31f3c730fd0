namespace SolbeLor.BaseMidLayer.Enumerations {

    /// <summary>
    /// Values are explicit, so a stored number always maps back to the same direction.
    /// </summary>
    public enum SweepDirection {

        /// <summary>
        /// Ascending order
        /// </summary>
        Ascending = 0,

        /// <summary>
        /// Descending order
        /// </summary>
        Descending = 1,

        /// <summary>
        /// Mixed ascending and descending order
        /// </summary>
        Mixed = 2,

        /// <summary>
        /// A single frequency, so no direction
        /// </summary>
        Fixed = 3
    }
}
