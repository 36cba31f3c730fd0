using SolbeLor.BaseMidLayer.Properties;
using System.ComponentModel.DataAnnotations;

namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Measurement Algorithm
    /// </summary>
    public enum MeasurementAlgorithm
    {
        /// <summary>
        /// Audio frequency (AF) mode
        /// </summary>
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))]
        AudioFrequencyMode = 0,

        /// <summary>
        /// Radio frequency (RF) Mode
        /// </summary>
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))]
        RadioFrequencyMode = 1
    }
}
