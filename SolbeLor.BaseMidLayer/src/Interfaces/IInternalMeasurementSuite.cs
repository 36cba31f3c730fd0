/*
 * Internal-only extension of the measurement suite that lets assembly code push state and
 * measurement-mode changes.
 */
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.BaseMidLayer.Interfaces;
internal interface IInternalMeasurementSuite : IMeasurementSuite
{
    void UpdateSuiteState(MeasurementSuiteState state);
    void UpdateMeasurementMode(MeasurementMode mode);
    void ChangeMeasurementMode(MeasurementMode mode, bool keepSettings);
}
