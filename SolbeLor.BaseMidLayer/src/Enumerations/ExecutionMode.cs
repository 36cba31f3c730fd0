namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Execution mode of measurement
    /// </summary>
    public enum ExecutionMode
    {
        /// <summary>
        /// Run the measurement once
        /// </summary>
        Once,

        /// <summary>
        /// Run the measurement continuously
        /// </summary>
        Continuous,

        /// <summary>
        /// Run the measurement once and return when it is done
        /// </summary>
        Synchronous = Once
    }
}
