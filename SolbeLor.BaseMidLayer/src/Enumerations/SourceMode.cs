/*
 * Source behaviour as an int enum with two distinct values, 0 for staying on and 1 for switching
 * off automatically, plus aliases of these. The enum is exposed to COM under a fixed Guid, and
 * every member takes its Display text from ResourceLibrary.Common, so the text can be localized.
 */
namespace SolbeLor.BaseMidLayer.Enumerations {

    using System.Runtime.InteropServices;
    using System.ComponentModel.DataAnnotations;
    using ResourceLibrary = SolbeLor.BaseCommon.ResourceLibrary;

    /// <summary>
    /// COM clients find this type by its Guid, so changing the Guid breaks them, and changing the
    /// values 0 or 1 changes what they receive.
    /// </summary>
    [ComVisible(true)]
    [Guid("A0336394-B657-4DE6-BAB6-64CBB62BC31D")]
    public enum SourceMode : int {
        /// <summary>
        /// With ResourceType set, Name is the key of a static string property on
        /// ResourceLibrary.Common, and nameof ties that key to the property at compile time.
        /// </summary>
        [Display(Name = nameof(ResourceLibrary.Common.SourceStaysOn), ResourceType = typeof(ResourceLibrary.Common))]
        StaysOn = 0,

        [Display(Name = nameof(ResourceLibrary.Common.SourceAutoOff), ResourceType = typeof(ResourceLibrary.Common))]
        AutoOff = 1,

        // Other names of the same modes, as the device initializations call them.
        [Display(Name = nameof(ResourceLibrary.Common.SourceStaysOn), ResourceType = typeof(ResourceLibrary.Common))]
        SinusoidalContinuousWave = StaysOn,
        /// <summary>
        /// Each alias repeats the Display of the value it equals, so whichever name reflection
        /// returns for 0 or 1 shows the same text.
        /// </summary>
        [Display(Name = nameof(ResourceLibrary.Common.SourceStaysOn), ResourceType = typeof(ResourceLibrary.Common))]
        Fixed = StaysOn,
        [Display(Name = nameof(ResourceLibrary.Common.SourceStaysOn), ResourceType = typeof(ResourceLibrary.Common))]
        Channel1 = StaysOn,
        [Display(Name = nameof(ResourceLibrary.Common.SourceAutoOff), ResourceType = typeof(ResourceLibrary.Common))]
        Default = AutoOff,
        [Display(Name = nameof(ResourceLibrary.Common.SourceStaysOn), ResourceType = typeof(ResourceLibrary.Common))]
        Constant = StaysOn,
        [Display(Name = nameof(ResourceLibrary.Common.SourceStaysOn), ResourceType = typeof(ResourceLibrary.Common))]
        GeneratorContinous = StaysOn,
        [Display(Name = nameof(ResourceLibrary.Common.SourceAutoOff), ResourceType = typeof(ResourceLibrary.Common))]
        Switchable = AutoOff,
        [Display(Name = nameof(ResourceLibrary.Common.SourceAutoOff), ResourceType = typeof(ResourceLibrary.Common))]
        GeneratorSingleSweepStops = AutoOff,
        [Display(Name = nameof(ResourceLibrary.Common.SourceStaysOn), ResourceType = typeof(ResourceLibrary.Common))]
        ContinuousWaveMode = StaysOn,
        [Display(Name = nameof(ResourceLibrary.Common.SourceAutoOff), ResourceType = typeof(ResourceLibrary.Common))]
        SquarewaveMode = AutoOff
    }
}
