namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    /// <summary>
    /// Quantity reported by an impedance measurement. Parallel and series members name the
    /// equivalent-circuit model. Values follow declaration order, so inserting a member shifts
    /// every later value.
    /// </summary>
    public enum ImpedanceMeasurements
    {
        /// <summary>
        /// Reflection S11
        /// </summary>
        Reflection,

        /// <summary>
        /// Impedance Z
        /// </summary>
        Z,

        /// <summary>
        /// Admittance Y
        /// </summary>
        Y, 

        /// <summary>
        /// Parallel Capacitance Cp
        /// </summary>
        Cp,

        /// <summary>
        /// Series Capacitance Cs
        /// </summary>
        Cs, 

        /// <summary>
        /// Parallel Inductance Lp
        /// </summary>
        Lp,
        
        /// <summary>
        /// Series Inductance Ls
        /// </summary>
        Ls,

        /// <summary>
        /// Parallel Resistance Rp
        /// </summary>
        Rp,

        /// <summary>
        /// Series Resistance Rs
        /// </summary>
        Rs, 

        /// <summary>
        /// Quality Factor Q
        /// </summary>
        Q, 

        /// <summary>
        /// Q factor
        /// </summary>
        Qtg, 

        /// <summary>
        /// Dissipation Factor D
        /// </summary>
        D, 
    }
}
