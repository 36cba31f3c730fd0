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
        dB40 = -40,

        /// <summary>
        /// 10 dB by the first 10 dB stage alone (FRAnalyzer and Bode 100 switch settings)
        /// </summary>
        [Display(Name = "10 dB")]
        dB11 = -11,

        /// <summary>
        /// 20 dB by the 20 dB stage alone, where dB20 uses both 10 dB stages (FRAnalyzer), or by
        /// both 10 dB stages, where dB20 uses the 20 dB stage (Bode 100)
        /// </summary>
        [Display(Name = "20 dB")]
        dB20Alternative = -21,

        /// <summary>
        /// The device chooses the attenuation
        /// </summary>
        [Display(Name = "Auto")]
        AutoAttenuation = 1,

        // Other names of the same settings, as the device families call them.
        // ToString gives each value's first name; a name added here can take its place: check every value.
        [Display(Name = "0 dB")] Attenuation0dB = dB0,
        [Display(Name = "0 dB")] OdB = dB0,
        [Display(Name = "0 dB")] Off = dB0,
        [Display(Name = "0 dB")] a0dB = dB0,
        [Display(Name = "0 dB")] A0 = dB0,
        [Display(Name = "20 dB")] TwentydB = dB20,
        [Display(Name = "20 dB")] Minus20dB = dB20,
        [Display(Name = "20 dB")] A_20dB = dB20,
        [Display(Name = "20 dB")] a20dB = dB20,
        [Display(Name = "20 dB")] A20 = dB20,
        [Display(Name = "30 dB")] a30dB = dB30,
        [Display(Name = "40 dB")] a40dB = dB40,
        [Display(Name = "40 dB")] A40 = dB40,
        [Display(Name = "20 dB")] A20Alternative = dB20Alternative,
        [Display(Name = "0 dB")] Attenuation0 = dB0,
        [Display(Name = "0 dB")] None = dB0,
        [Display(Name = "20 dB")] Minus20Decibels = dB20,
        [Display(Name = "10 dB")] Minus20DecibelsReceiverAttenuator2 = dB10
    }
}
