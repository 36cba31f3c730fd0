using System.Runtime.InteropServices;

namespace SolbeLor.Tools.Common.Helper;

/// <summary>
/// Queries and sets the resolution of the system timer, in milliseconds. On Windows the timer is
/// coarse (15.6 ms) unless a process asks for a finer one; elsewhere sleeping works in whole
/// milliseconds and nothing is set.
/// </summary>
public sealed class SystemTimerManager(string name)
{
    private uint? requestedResolution;

    public string Name { get; } = name;

    /// <summary>
    /// Returns the coarsest, the finest and the current resolution in milliseconds.
    /// </summary>
    public static (double Minimum, double Maximum, double Current) QueryCurrentResolution()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return (1, 1, 1);
        }

        _ = NtQueryTimerResolution(out var coarsest, out var finest, out var current);
        return (coarsest / 1e4, finest / 1e4, current / 1e4);
    }

    /// <summary>
    /// Asks for a timer resolution of the given milliseconds until <see cref="ReleaseSystemTimer"/>.
    /// </summary>
    public void SetSystemTimer(double resolution)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        requestedResolution = (uint)Math.Round(resolution * 1e4);
        _ = NtSetTimerResolution(requestedResolution.Value, true, out _);
    }

    public void ReleaseSystemTimer()
    {
        if (requestedResolution is { } resolution)
        {
            _ = NtSetTimerResolution(resolution, false, out _);
            requestedResolution = null;
        }
    }

    // Resolutions in units of 100 ns.
    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint minimumResolution, out uint maximumResolution, out uint currentResolution);

    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desiredResolution, bool setResolution, out uint currentResolution);
}
