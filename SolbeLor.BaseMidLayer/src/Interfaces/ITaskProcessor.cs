using System.Collections.Immutable;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.BaseCommon.Interfaces;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// A generic interface of all processors which can be used in the process loop of <see cref="IMeasurementSuite"/> after receiving the frequency results and before calibration.
/// </summary>
/// <remarks>If additional inputs like power sensors are needed for calculations, it must be inside the implementation itself.</remarks>
public interface ITaskProcessor : IGlobalNotifyPropertyChanged, IOnPropertyChanged
{
    /// <summary>
    /// Can be used to enable or disable this processor.
    /// </summary>
    bool IsEnabled { get; set; }

    /// <summary>
    /// Sort key that sets the processor's place in the processing chain.
    /// </summary>
    int Position { get; }

    /// <summary>
    /// True when a change to this processor means the calibration has to be rebuilt.
    /// </summary>
    bool IsCalibrationRelevant { get; }

    /// <summary>
    /// Names of the properties whose changes make the calibration stale.
    /// </summary>
    ImmutableList<string> CalibrationRelevantProperties { get; }

    /// <summary>
    /// Execute the processor to modify the measurement result.
    /// </summary>
    bool Execute(IMeasurementTask task);
}
