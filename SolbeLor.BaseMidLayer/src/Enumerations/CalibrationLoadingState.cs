/*
 * Lists the outcomes of loading a calibration; each member gets its shown text from a localized
 * resource string named in its Display attribute, and the last three members are other names for
 * existing outcomes.
 */
using SolbeLor.BaseMidLayer.Properties;
using System.ComponentModel.DataAnnotations;

namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Calibration loading state
    /// </summary>
    public enum CalibrationLoadingState
    {
        [Display(Name = "NoFailure", ResourceType = typeof(Resources))]
        NoFailure,

        [Display(Name = "DifferentBodeDeviceTypes", ResourceType = typeof(Resources))]
        DifferentBodeDeviceTypes,

        [Display(Name = "PathNotFound", ResourceType = typeof(Resources))]
        PathNotFound,

        [Display(Name = "WrongExtension", ResourceType = typeof(Resources))]
        WrongExtension,

        [Display(Name = "DifferentMeasurementModes", ResourceType = typeof(Resources))]
        DifferentMeasurementModes,

        [Display(Name = "WrongVersion", ResourceType = typeof(Resources))]
        WrongVersion,

        [Display(Name = "FrequenciesMustMatchCalibrationFrequencies", ResourceType = typeof(Resources))]
        FrequenciesMustMatchCalibrationFrequencies,

        /// <summary>
        /// None shares NoFailure's value and Display name, so both read back as the same outcome.
        /// </summary>
        [Display(Name = "NoFailure", ResourceType = typeof(Resources))]
        None = NoFailure,

        /// <summary>
        /// A missing file and an access failure both take PathNotFound's value, so they cannot be
        /// told apart once stored.
        /// </summary>
        [Display(Name = "PathNotFound", ResourceType = typeof(Resources))]
        FileNotFound = PathNotFound,
        [Display(Name = "PathNotFound", ResourceType = typeof(Resources))]
        AccessViolation = PathNotFound,
    }
}
