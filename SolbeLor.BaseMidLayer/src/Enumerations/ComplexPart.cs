namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Complex part
    /// </summary>
    public enum ComplexPart
    {
        /// <summary>
        /// Real part
        /// </summary>
        Real,

        /// <summary>
        /// Imaginary part
        /// </summary>
        Imaginary,

        /// <summary>
        /// Magnitude
        /// </summary>
        Magnitude,

        /// <summary>
        /// Phase
        /// </summary>
        Phase
    }
}
