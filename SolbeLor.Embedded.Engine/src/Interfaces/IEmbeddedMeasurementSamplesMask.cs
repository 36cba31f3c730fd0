/*
 * Adds a Reset that the engine's ResetEngine calls before the base reset.
 */
using SolbeLor.BaseEngine.Engine.Interfaces;

namespace SolbeLor.Embedded.Engine.Interfaces;

internal interface IEmbeddedMeasurementSamplesMask : IMeasurementSamplesMask
{
    void Reset();
}
