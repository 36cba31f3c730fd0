/*
 * Lets code holding only the public handler interface run the internal configuration step.
 * Handlers that don't implement the internal interface are skipped without error.
 */
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Helper;

internal static class MeasurementTaskHandlerInternalAccessExtensions
{
 #region Methods

    public static void ConfigureForMeasurement(this IMeasurementTaskHandler handler)
    {
        if (handler is IMeasurementTaskHandlerInternal internalHandler)
        {
            internalHandler.ConfigureForMeasurement();
        }
    }
 #endregion
}
