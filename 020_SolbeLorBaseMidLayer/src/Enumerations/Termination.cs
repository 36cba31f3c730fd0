namespace SolbeLor.BaseMidLayer.Enumerations {

    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Values are indexes, not ohms. The Display name gives the actual impedance.
    /// </summary>
    public enum Termination : int {
        [Display(Name = "50 Ω")]
        Ohm50 = 0,

        [Display(Name = "1 MΩ")]
        Ohm1M = 1
    }
}
