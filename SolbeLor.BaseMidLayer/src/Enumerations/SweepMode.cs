namespace SolbeLor.BaseMidLayer.Enumerations {

    /// <summary>
    /// Values are explicit, so a stored number always maps back to the same mode.
    /// </summary>
    public enum SweepMode {
        Linear = 0,
        Logarithmic = 1,
        Custom = 2,

        /// <summary>
        /// Other name of <see cref="Logarithmic"/>
        /// </summary>
        VPol = Logarithmic
    }
}
