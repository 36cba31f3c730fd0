using System.ComponentModel.DataAnnotations;

namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Attenuators
    /// </summary>
    public enum Attenuation
    {
        /// <summary>
        /// 0 dB
        /// </summary>
        [Display(Name = "0 dB")]
        dB0 = 0,

        /// <summary>
        /// 10 dB
        /// </summary>
        [Display(Name = "10 dB")]
        dB10 = -10,

        /// <summary>
        /// 20 dB
        /// </summary>
        [Display(Name = "20 dB")]
        dB20 = -20,

        /// <summary>
        /// 30 dB
        /// </summary>
        [Display(Name = "30 dB")]
        dB30 = -30,

        /// <summary>
        /// 40 dB
        /// </summary>
        [Display(Name = "40 dB")]
        dB40 = -40
    }
}
