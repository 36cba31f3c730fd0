/*
 * Defines the two measurement ranges, audio frequency as 0 and radio frequency as 1, and maps the
 * algorithm names of many device families onto them as aliases. Each alias repeats the Display
 * attribute of its target, so a lookup made by the alias's field name yields the same resource
 * key. That key is either AudioFrequencyMode or RadioFrequencyMode, and it must exist in
 * Resources.
 */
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
        RadioFrequencyMode = 1,

        // Other names of the same two ranges, as the device families call their algorithms.
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] FFT = AudioFrequencyMode,
        /// <summary>
        /// Aliases are equal values, not separate members. A value parsed from
        /// "IntermediateFrequencyMode" compares equal to AudioFrequencyMode, and a switch cannot
        /// use both as case labels.
        /// </summary>
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] IntermediateFrequencyMode = AudioFrequencyMode,
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] DirectMode = AudioFrequencyMode,
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] OneLO = AudioFrequencyMode,
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] Algorithm3D = AudioFrequencyMode,
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] SwappedLowAccuracy = AudioFrequencyMode,
        /// <summary>
        /// Goertzel and every alias below that is set to RadioFrequencyMode hold 1, so any code
        /// that branches on the algorithm treats them exactly like the RF range.
        /// </summary>
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] Goertzel = RadioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] Heterodyne = RadioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] MixerForRF = RadioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] TwoLO = RadioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] IQ = RadioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] SingleFrequencyConversion = RadioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] DualAccuracy = RadioFrequencyMode,
        /// <summary>
        /// AF, Audio and AudioFrequency are three distinct names for the single value 0, so parsing
        /// any of them gives the same result.
        /// </summary>
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] AF = AudioFrequencyMode,
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] Audio = AudioFrequencyMode,
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] AudioFrequency = AudioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] RF = RadioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] Radio = RadioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] RadioFrequency = RadioFrequencyMode,
        /// <summary>
        /// UseSMax and UseMMax give one name to each range, 0 and 1. SlowSweep/FastSweep and
        /// Normal/Extended below follow the same pairing.
        /// </summary>
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] UseSMax = AudioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] UseMMax = RadioFrequencyMode,
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] Bode500MultiHarmonicAlgorithm = AudioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] PllBasedCorrelationAlgorithm = RadioFrequencyMode,
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] SlowSweep = AudioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] FastSweep = RadioFrequencyMode,
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] Normal = AudioFrequencyMode,
        [Display(Name = "RadioFrequencyMode", ResourceType = typeof(Resources))] Extended = RadioFrequencyMode,
        /// <summary>
        /// A new alias must repeat the Display attribute of its target, because attributes belong
        /// to the field. Without it, a lookup by that name finds no Display attribute.
        /// </summary>
        [Display(Name = "AudioFrequencyMode", ResourceType = typeof(Resources))] ClassicI0 = AudioFrequencyMode
    }
}
