using System.Device.I2c;
using Iot.Device.Rtc;
using SolbeLor.Embedded.Helper.Common;

namespace SolbeLor.Embedded.Helper;

/// <summary>
/// System time and the real time clock of the board.
/// </summary>
public static class DateAndTime
{
    /// <summary>
    /// I2C bus and address of the real time clock.
    /// </summary>
    private const int RtcBus = 3;
    private const int RtcAddress = 0x32;

    /// <summary>
    /// The local system time.
    /// </summary>
    public static DateTime SystemDateTime => DateTime.Now;

    /// <summary>
    /// The local system date as the settings file holds it (yyyy-MM-dd).
    /// </summary>
    public static string FormattedSystemDate => SystemDateTime.ToString("yyyy-MM-dd");

    /// <summary>
    /// The local system time as the settings file holds it (HH:mm:ss).
    /// </summary>
    public static string FormattedSystemTime => SystemDateTime.ToString("HH:mm:ss");

    /// <summary>
    /// Opens the real time clock (the caller disposes it).
    /// </summary>
    public static Ds1307 GetRtcDevice() => new(I2cDevice.Create(new I2cConnectionSettings(RtcBus, RtcAddress)));

    /// <summary>
    /// Sets the system time and writes it to the real time clock, which keeps UTC.
    /// </summary>
    /// <param name="dateTime">The new time (local unless its kind says UTC)</param>
    public static void SetDateTime(DateTime dateTime)
    {
        var localTime = dateTime.Kind == DateTimeKind.Utc ? dateTime.ToLocalTime() : dateTime;
        Shell.Ash($"date -s '{localTime:yyyy-MM-dd HH:mm:ss}'");
        using var rtc = GetRtcDevice();
        rtc.DateTime = localTime.ToUniversalTime();
    }
}
