using System;
using SolbeLor.BaseMidLayer.Properties;
using System.ComponentModel.DataAnnotations;

namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    ///     Measurement type
    /// </summary>
    [Flags]
    public enum MeasurementType
    {
        /// <summary>
        /// None
        /// </summary>
        [Display(Name = "None", ResourceType = typeof(Resources))]
        None = 0,

        /// <summary>
        /// Gain and Phase
        /// </summary>
        [Display(Name = "GainPhase", ResourceType = typeof(Resources))]
        GainPhase = 1,

        /// <summary>
        /// Impedance
        /// </summary>
        [Display(Name = "Impedance", ResourceType = typeof(Resources))]
        Impedance = 2,

        /// <summary>
        /// Reflection
        /// </summary>
        [Display(Name = "Reflection", ResourceType = typeof(Resources))]
        Reflection = 4,

        /// <summary>
        /// Admittance
        /// </summary>
        [Display(Name = "Admittance", ResourceType = typeof(Resources))]
        Admittance = 8,

        /// <summary>
        /// Both
        /// </summary>
        [Display(Name = "Both", ResourceType = typeof(Resources))]
        Both = GainPhase | Impedance,

        /// <summary>
        /// All
        /// </summary>
        All = GainPhase | Impedance | Reflection | Admittance,

        /// <summary>
        /// Combined value is 2 | 4 | 8 = 14, which is All (15) without GainPhase. A value shares
        /// bits with it when (value &amp; ImpedanceBased) is nonzero, so Both matches too through
        /// Impedance.
        /// </summary>
        ImpedanceBased = Impedance | Reflection | Admittance,

        /// <summary>
        /// Impedance and admittance, the types that have a quality factor
        /// </summary>
        Q = Impedance | Admittance,

        // Other names of the same types, as the display formats call them.
        [Display(Name = "GainPhase", ResourceType = typeof(Resources))] Data = GainPhase,
        [Display(Name = "Reflection", ResourceType = typeof(Resources))] ImageOnly = Reflection,
        DataAndImage = All
    }
}
