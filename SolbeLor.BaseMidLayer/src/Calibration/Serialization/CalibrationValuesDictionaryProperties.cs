/*
 * Holds one prebuilt PropertyChangedEventArgs per metadata property, so raising a change reuses an
 * instance instead of allocating new event arguments each time.
 */
using System.ComponentModel;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization
{
    /// <summary>
    /// Change notifications of the metadata properties of the calibration value dictionaries,
    /// created once and shared by all instances.
    /// </summary>
    internal static class CalibrationValuesDictionaryProperties
    {
        /// <summary>
        /// Each nameof here resolves to the field being declared, so the PropertyName carried is
        /// the field's own name; renaming a field changes the name listeners receive, and it must
        /// keep matching the property it reports.
        /// </summary>
        public static readonly PropertyChangedEventArgs KeyUnit = new(nameof(KeyUnit));
        public static readonly PropertyChangedEventArgs ValueUnit = new(nameof(ValueUnit));
        public static readonly PropertyChangedEventArgs ValueMin = new(nameof(ValueMin));
        public static readonly PropertyChangedEventArgs ValueMax = new(nameof(ValueMax));
        public static readonly PropertyChangedEventArgs Description = new(nameof(Description));
        public static readonly PropertyChangedEventArgs GainUnit = new(nameof(GainUnit));
        public static readonly PropertyChangedEventArgs GainMin = new(nameof(GainMin));
        public static readonly PropertyChangedEventArgs GainMax = new(nameof(GainMax));
        public static readonly PropertyChangedEventArgs PhaseUnit = new(nameof(PhaseUnit));
        public static readonly PropertyChangedEventArgs PhaseMin = new(nameof(PhaseMin));
        public static readonly PropertyChangedEventArgs PhaseMax = new(nameof(PhaseMax));
    }
}
