namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Result type of measurement
    /// </summary>
    public enum MeasurementResultType
    {
        /// <summary>
        /// Measurement result
        /// </summary>
        Measurement,

        /// <summary>
        /// Memory
        /// </summary>
        Memory,

        /// <summary>
        /// Result of a math expression
        /// </summary>
        Expression
    }
}
