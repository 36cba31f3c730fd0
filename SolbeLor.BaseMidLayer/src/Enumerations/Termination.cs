/*
 * Input termination as 0 for 50 Ω and 1 for 1 MΩ, with aliases that share these values and their
 * display texts.
 */
namespace SolbeLor.BaseMidLayer.Enumerations {

    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// There are only two distinct values, so a switch needs only Ohm50 and Ohm1M. An alias cannot
    /// be a separate case label, because C# rejects duplicate case values.
    /// </summary>
    public enum Termination : int {
        [Display(Name = "50 Ω")]
        Ohm50 = 0,

        [Display(Name = "1 MΩ")]
        Ohm1M = 1,

        // Other names of the same terminations, as the device families call them.
        [Display(Name = "50 Ω")] FiftyOhm = Ohm50,
        [Display(Name = "50 Ω")] Fifty = Ohm50,
        [Display(Name = "50 Ω")] T50Ohm = Ohm50,
        [Display(Name = "1 MΩ")] OneMegOhm = Ohm1M,
        [Display(Name = "1 MΩ")] Open = Ohm1M,
        [Display(Name = "1 MΩ")] Ten = Ohm1M,
        [Display(Name = "50 Ω")] T50 = Ohm50,
        [Display(Name = "1 MΩ")] T1M = Ohm1M
    }
}
