/*
 * Changes date and time only indirectly, by raising a global event that carries the new DateTime.
 */
using SolbeLor.BaseCommon;
using SolbeLor.Tools.Common.Events;

namespace SolbeLor.Embedded.SystemConfiguration.Settings;

internal static class DateAndTimeSettings
{
    private static readonly GlobalSystemEvent<DateTime> ChangeDateAndTimeAsRootEvent = new(CommonBodeDefinitions.ChangeDateAndTimeAsRootEventId);

    internal static void Write(DateTime date)
    {
        ChangeDateAndTimeAsRootEvent.Raise(date);
    }
}
