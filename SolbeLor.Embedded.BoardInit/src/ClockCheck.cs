/*
 * Compares the system clock and a DS1307 real-time clock against a fixed reference date and
 * against each other, logging the results. SyncDateTime picks which clock to copy from: if the
 * system time is past the reference it does nothing, and if only the RTC is past it the system
 * time is set from the RTC with the date shell command. If neither is, it can start a background
 * task that retries an NTP command and then writes UTC into the RTC. ShowDateTime reads both
 * clocks through .NET and through shell tools, parses the shell text with ParseDate1 and
 * ParseDate2, and compares the readings to the second with CheckTimesAreEqual.
 */
using System.Text;
using System.Text.RegularExpressions;
using Iot.Device.Rtc;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Common;
using SolbeLor.Embedded.Helper.Properties;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.BoardInit;

/// <summary>
/// Static class to check whether the clock matches the timestamp on the rootfs image.
/// </summary>
internal static class ClockCheck
{
    /// <summary>
    /// Tries to sync the RTC from the system time or from the RTC to the system optionally with an NTP server in between.
    /// </summary>
    /// <returns>Returns null if already synchronized, otherwise the <see cref="ShellReturn"/> object of the sync operation.</returns>
    internal static Task<ShellReturn>? SyncDateTime(bool syncWithNtpServer = false)
    {
        Log.Write(() => syncWithNtpServer ? Resources.ClockCheck_SyncInfoWithNtpServer : Resources.ClockCheck_SyncInfo);
        Ds1307 rtc;
        try
        {
            // The device opened here is kept in rtc so its time can still be logged after the try
            // block when neither clock passed the check.
            rtc = DateAndTime.GetRtcDevice();
            DateTime systemTime = DateTime.Now;
            // DateToCompare works as a floor below which a clock counts as unset; a time exactly
            // equal to it also counts as too old because the test is strictly greater.
            if (systemTime > CommonBode500Definitions.DateToCompare)
            {
                Log.Write(() => $"{string.Format(Resources.ClockCheck_NoSyncRequired, systemTime, CommonBode500Definitions.DateToCompare)}");
                return null;
            }
            else
            {
                Log.Write(() => string.Format(Resources.ClockCheck_CheckRtc, CommonBode500Definitions.DateToCompare.ToShortDateString()));
                if (rtc.DateTime > CommonBode500Definitions.DateToCompare)
                {
                    // System time is below ImageDate but RTC is not, so we set system time from RTC
                    Log.Write(() => $"{Resources.ClockCheck_CurrentRtc} {rtc.DateTime:s} {Resources.ClockCheck_RtcOK}");
                    Log.Write(() => $"{Resources.ClockCheck_CurrentSystemTime} {systemTime} {Resources.ClockCheck_SystemTimeToOld}");
                    // The RTC value is formatted as yyyy-MM-dd HH:mm:ss and passed to date -s; the
                    // returned shell result is discarded.
                    _ = Shell.Ash($"date -s '{rtc.DateTime:yyyy-MM-dd HH:mm:ss}'");
                    Log.Write(() => $"{Resources.ClockCheck_SyncDone} {DateTime.Now}");
                    return null;
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception while opening or reading the RTC ends the method here with null, so
            // the NTP branch is not reached in that case.
            Log.Write(() => $"{Resources.ClockCheck_ErrorDuringSync} {ex.Message}", LogLevel.Error);
            return null;
        }

        // Reached only when both the system time and the RTC are at or before DateToCompare.
        Log.Write(() => $"{Resources.ClockCheck_CurrentRtc} {rtc.DateTime:s} {Resources.NotOk}", LogLevel.Error);

        // System time is below ImageDate and also RTC is not set, so use the UTC instead
        if (syncWithNtpServer)
        {
            try
            {
                // The retry loop runs on a thread-pool task so the caller gets the task back at
                // once; exceptions thrown inside the lambda are stored in the returned task, and
                // the surrounding catch only covers starting it.
                Task<ShellReturn> sr = Task.Run(() =>
                {
                    ShellReturn t;
                    using Ds1307 rtcDevice = DateAndTime.GetRtcDevice();
                    // Runs the command held in CommonBode500Definitions.NtpServer again and again
                    // until it exits with code 0, with no pause between attempts.
                    do
                    {
                        Log.Write(() => "Trying to reach time server....");
                        t = Shell.Ash(CommonBode500Definitions.NtpServer);
                    }
                    while (t.ExitCode != 0);
                    // The RTC is written only if system UTC time is now past DateToCompare, so a
                    // successful exit that left the clock old does not copy an old time into the
                    // RTC.
                    if (DateTime.UtcNow > CommonBode500Definitions.DateToCompare)
                    {
                        rtcDevice.DateTime = DateTime.UtcNow;
                    }

                    Log.Write(() => $"{Resources.ClockCheck_NtpSyncOk} {t.ErrorOutput}");

                    return t;
                });
                return sr;
            }
            catch (Exception ex)
            {
                Log.Write(() => $"{Resources.ClockCheck_ErrorDuringSync} {ex.Message}", LogLevel.Error);
                return null;
            }
        }

        // Without syncWithNtpServer both clocks stay as they are and the caller gets null, the
        // same result as the already-synchronized case.
        return null;
    }

    /// <summary>
    /// Logs three pairings: the RTC via .NET against hwclock -r, the system time via .NET against
    /// the date command, and the .NET RTC value against DateTime.Now. A success line follows each
    /// pairing that matches; CheckTimesAreEqual logs mismatches as errors.
    /// </summary>
    internal static void ShowDateTime()
    {
        Log.Write(() => $"{Resources.ClockCheck_Header}");

        using Ds1307 rtc = DateAndTime.GetRtcDevice();
        DateTimeOffset rtcd = rtc.DateTime;
        Log.Write(() => $"{Resources.ClockCheck_CurrentTimeRtcNet} {rtcd:s}");
        ShellReturn sr = Shell.Ash("hwclock -r");
        // On a non-zero exit the text "Error!" is parsed instead; ParseDate1 cannot read it and
        // returns DateTime(0), so the comparison reports a difference.
        string output = sr.ExitCode != 0 ? "Error!" : sr.StandardOutput;
        Log.Write(() => $"{Resources.ClockCheck_CurrentTimeRtcAsh} {output}");
        if (CheckTimesAreEqual(rtcd, ParseDate1(output)))
        {
            Log.Write(() => $"{Resources.ClockCheck_RtcSync}", LogLevel.Information);
        }

        DateTime dt = DateTime.Now;
        Log.Write(() => $"{Resources.ClockCheck_CurrentTimeSystemNet} {dt:s}");
        output = Shell.Ash("date").StandardOutput;
        Log.Write(() => $"{Resources.ClockCheck_CurrentTimeSystemAsh} {output}");

        if (CheckTimesAreEqual(dt, ParseDate2(output)))
        {
            Log.Write(() => $"{Resources.ClockCheck_SystemTimeSync}");
        }

        if (CheckTimesAreEqual(rtcd, dt))
        {
            Log.Write(() => $"{Resources.ClockCheck_SystemTimeRtcSync}");
        }
    }

    /// <summary>
    /// Compares year, month, day, hour, minute and second field by field, so fractions of a second,
    /// DateTime.Kind and the offset of date1 are ignored; e.g. 12:40:34.900 and 12:40:34.100 on the
    /// same day count as equal. On a mismatch the result of DateTimeOffset.Compare is appended to
    /// the error line.
    /// </summary>
    private static bool CheckTimesAreEqual(DateTimeOffset date1, DateTime date2)
    {
        // == does not seem to work for DateTime Objects.
        bool areEqual = date1.Year == date2.Year;
        areEqual &= date1.Month == date2.Month;
        areEqual &= date1.Day == date2.Day;
        areEqual &= date1.Hour == date2.Hour;
        areEqual &= date1.Minute == date2.Minute;
        areEqual &= date1.Second == date2.Second;

        if (areEqual)
        {
            Log.Write(() => $"{string.Format(Resources.ClockCheck_CompareDateOk, date1, date2)}");
            return true;
        }
        else
        {
            Log.Write(() => $"{string.Format(Resources.ClockCheck_CompareDateDifferent, date1, date2)} {$"{DateTimeOffset.Compare(date1, date2)}"} !", LogLevel.Error);
        }

        return false;
    }

    /// <summary>
    /// Parses hwclock-style text with five fields: weekday, month, day, time and year. The split
    /// collapses runs of spaces and the day is zero-padded so the fixed format matches; e.g. "Tue
    /// Feb  4 12:40:34 2025" becomes "Tue Feb 04 12:40:34 2025". Leading spaces give an empty first
    /// field, and that case, too few fields or an unreadable number all end in the catch, which
    /// logs an error and returns DateTime(0).
    /// </summary>
    private static DateTime ParseDate1(string date)
    {
        StringBuilder rtcDate = new();
        System.Globalization.CultureInfo provider = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            Regex re = new(" +");
            string[] part = re.Split(date);

            // 0   WD
            // 1   Mon
            // 2   Day -> two digits
            // 3   time
            // 4   Year
            for (int i = 0; i < 5; i++)
            {
                if (i == 2)
                {
                    _ = rtcDate.AppendFormat(provider, "{0:D2} ", int.Parse(part[i]));
                }
                else if (i == 4)
                {
                    // The year is the last field and gets no trailing space; int.Parse accepts the
                    // trailing newline of shell output.
                    _ = rtcDate.AppendFormat(provider, "{0:D2}", int.Parse(part[i]));
                }
                else
                {
                    _ = rtcDate.AppendFormat(provider, "{0} ", part[i]);
                }
            }

            DateTime ret = DateTime.ParseExact($"{rtcDate}", "ddd MMM dd HH:mm:ss yyyy", provider);
            return ret;
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException)
        {
            Log.Write(() => $"{Resources.ClockCheck_UnableToParseDate} ({$"{rtcDate}"}) {Resources.ClockCheck_WrongFormat}", LogLevel.Error);
            return new DateTime(0);
        }
    }

    /// <summary>
    /// Uses the same approach for date command output, which has an extra time-zone field at index
    /// 4 that is skipped. The example below becomes "tue feb 18 12:40:34 2025". The zone is
    /// dropped, not applied, so the result is the wall-clock time as printed.
    /// </summary>
    private static DateTime ParseDate2(string date)
    {
        // tue feb 18 12:40:34 UTC 2025
        StringBuilder rtcDate = new();
        System.Globalization.CultureInfo provider = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            Regex re = new(" +");
            string[] part = re.Split(date);

            // 0   WD
            // 1   Mon
            // 2   Day -> two digits
            // 3   time
            // 4   UTC -> ignore
            // 5   Year
            for (int i = 0; i < 6; i++)
            {
                if (i == 2)
                {
                    _ = rtcDate.AppendFormat(provider, "{0:D2} ", int.Parse(part[i]));
                }
                else if (i != 4)
                {
                    if (i == 5)
                    {
                        // Trim removes the line break at the end of the command output so
                        // ParseExact sees only the year.
                        _ = rtcDate.Append(part[i].Trim());
                    }
                    else
                    {
                        _ = rtcDate.AppendFormat(provider, "{0} ", part[i]);
                    }
                }
            }

            DateTime ret = DateTime.ParseExact($"{rtcDate}", "ddd MMM dd HH:mm:ss yyyy", provider);
            return ret;
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException)
        {
            Log.Write(() => $"{Resources.ClockCheck_UnableToParseDate} ({date ?? ""}) {Resources.ClockCheck_WrongFormat}", LogLevel.Error);
            return new DateTime(0);
        }
    }
}
